/*
 * Forwards IBamiSession calls over a ConnectionHandler to the stub on the other side whose id is
 * StubId. Each call writes a 9-byte header of stub id, module id and function id, then its
 * arguments in the order the stub reads them. It then sends the message, blocks for the reply,
 * decodes any return value and frees the reply buffer. References counted here go back to the stub
 * together in one REMOVE_REF message, sent by ReleaseReferences or, if that never ran, by the
 * finalizer; either way the proxy is then removed from the connection handler.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Bmmi;

namespace Ixvera.IFace.Bami {
/// <summary>
/// Class that defines the Bami Session communication with the RIP.
///
/// It allows the RIP to request and inform BAMI about events that occur.
/// </summary>
///
/// The following methods can be called:
///
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.AttachToRemoteBitmap">AttachToRemoteBitmap</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.BitmapCreated">BitmapCreated</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.BitmapDeleted">BitmapDeleted</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.BitmapsDeleted">BitmapsDeleted</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.BitmapsRecovered">BitmapsRecovered</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.CloseRemoteBitmap">CloseRemoteBitmap</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.GetRemoteFilePath">GetRemoteFilePath</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.IncreaseReferenceCount">IncreaseReferenceCount</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.OpenRemoteBitmap">OpenRemoteBitmap</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.ReleaseReferences">ReleaseReferences</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.ReleaseRemoteBitmap">ReleaseRemoteBitmap</see>
///  - <see cref="Ixvera.IFace.Bami.IBamiSession.UnregisterClient">UnregisterClient</see>
internal class BamiSessionProxy: IBamiSession, IProxy {

    /// <summary>
    /// Set before the release message goes out, so the finalizer does not release again after an
    /// explicit ReleaseReferences.
    /// </summary>
    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    /// <summary>
    /// Looked up once by the name "bami" and written after StubId in every message; the stub reads
    /// it first and discards it.
    /// </summary>
    private byte mModuleId;
    /// <summary>
    /// Id of the stub on the other side; it is written first in every message and used to remove
    /// this proxy from the handler.
    /// </summary>
    public int StubId { get; }
    /// <summary>
    /// Number of references this proxy stands for. It starts at 1 and is sent as a whole in
    /// REMOVE_REF, so the stub can subtract it in one step.
    /// </summary>
    private int mReferenceCount = 1;
    internal BamiSessionProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
        StubId = stubId;
        mConnectionHandler = connectionHandler;
        mBrokers = brokers;
        mModuleId = mConnectionHandler.GetModuleId("bami");
    }
    /// <summary>
    /// Runs only if the proxy is collected without a call to ReleaseReferences, so the stub's count
    /// still drops. Any exception is swallowed because an unhandled exception on the finalizer
    /// thread ends the process.
    /// </summary>
    ~BamiSessionProxy() {
        try {
            if(!mDisposed) {
                ReleaseReferences();
            }
        } catch(Exception) {
            // exception during destructor call, can be ignored
        }

    }

    /// <summary>
    /// Gives back all references at once. The message is 13 bytes: the 9-byte header plus the
    /// 4-byte count. After two IncreaseReferenceCount calls the count sent is 3.
    /// </summary>
    public void ReleaseReferences() {
        mDisposed = true;
        // When disconnected no message is sent, but the proxy is still removed below.
        if(mConnectionHandler.IsConnected) {
            ByteStream msg = mConnectionHandler.Allocate(13);
            IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
            // The stub subtracts the count that follows.
            IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION__REMOVE_REF, mConnectionHandler);
            IntMarshaller.Encode(msg.Writer, mReferenceCount, mConnectionHandler);
            // Only the reply buffer is freed; nothing is read from it.
            ByteStream result = mConnectionHandler.Send(msg, true);
            mConnectionHandler.Free(result);
        }
        // Runs whether or not the message was sent, so the handler drops this proxy even when the
        // connection is gone.
        mConnectionHandler.RemoveProxy(StubId);
    }
    
    /// <summary>
    /// Only the local count changes; the stub learns of it when ReleaseReferences sends the total.
    /// The lock keeps concurrent increments from being lost.
    /// </summary>
    public void IncreaseReferenceCount() {
        lock(this){
            mReferenceCount++;
        }
    }

    /// <summary>
    /// Has no arguments, so the message is just the 9-byte header: a 4-byte stub id, a 1-byte
    /// module id and a 4-byte function id.
    /// </summary>
    public void UnregisterClient() {
        var length=9;
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_UNREGISTERCLIENT, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        // Keeps the proxy reachable until the reply is in; otherwise the finalizer could run
        // ReleaseReferences while the call is still in flight. Every call below ends the same way.
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Arguments are written as bitmapId and then ripUnitId, the order in which the stub's
    /// BITMAPCREATED case decodes them; length adds their marshalled sizes to the header.
    /// </summary>
    public void BitmapCreated(int bitmapId, string ripUnitId) {
        var length=9;
        length+=IntMarshaller.SizeOf(bitmapId);
        length+=StringMarshaller.SizeOf(ripUnitId);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_BITMAPCREATED, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, bitmapId, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The list goes through BitmapListMarshaller with the brokers, and the flag follows it; the
    /// stub decodes both in that order before calling BitmapsRecovered.
    /// </summary>
    public void BitmapsRecovered(System.Collections.Generic.List<BitmapIdData> ids, Boolean allBitmapsRecovered) {
        var length=9;
        length+=BitmapListMarshaller.SizeOf(ids);
        length+=BoolMarshaller.SizeOf(allBitmapsRecovered);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_BITMAPSRECOVERED, mConnectionHandler);
        BitmapListMarshaller.Encode(msg.Writer, ids, mConnectionHandler, mBrokers);
        BoolMarshaller.Encode(msg.Writer, allBitmapsRecovered, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
    }

    public void BitmapDeleted(int bitmapId, string ripUnitId) {
        var length=9;
        length+=IntMarshaller.SizeOf(bitmapId);
        length+=StringMarshaller.SizeOf(ripUnitId);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_BITMAPDELETED, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, bitmapId, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Same layout as BitmapsRecovered, without the trailing flag.
    /// </summary>
    public void BitmapsDeleted(System.Collections.Generic.List<BitmapIdData> ids) {
        var length=9;
        length+=BitmapListMarshaller.SizeOf(ids);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_BITMAPSDELETED, mConnectionHandler);
        BitmapListMarshaller.Encode(msg.Writer, ids, mConnectionHandler, mBrokers);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The reply carries a BitmapInfo encoded by the stub, which is decoded here before the reply
    /// is freed.
    /// </summary>
    public Ixvera.IFace.Bmmi.BitmapInfo AttachToRemoteBitmap(int bitmapId, string ripUnitId) {
        var length=9;
        length+=IntMarshaller.SizeOf(bitmapId);
        length+=StringMarshaller.SizeOf(ripUnitId);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_ATTACHTOREMOTEBITMAP, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, bitmapId, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        // Send gives null when the connection is lost, and a reply is needed to decode the return
        // value, so this is asserted.
        Dus.Assert(result != null, "The connection was lost unexpectedly during method call but 'BamiSession.AttachToRemoteBitmap' has a return value or out params!");
        Ixvera.IFace.Bmmi.BitmapInfo returnValue = Ixvera.IFace.Bmmi.BitmapInfoMarshaller.Decode(result.Reader, mConnectionHandler, mBrokers);
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
        return returnValue;
    }

    /// <summary>
    /// The open mode is written last, after bitmapId and ripUnitId, and the reply holds a FileInfo.
    /// </summary>
    public Ixvera.IFace.Bmmi.FileInfo OpenRemoteBitmap(int bitmapId, string ripUnitId, Ixvera.IFace.Bmmi.OpenMode openMode) {
        var length=9;
        length+=IntMarshaller.SizeOf(bitmapId);
        length+=StringMarshaller.SizeOf(ripUnitId);
        length+=OpenModeMarshaller.SizeOf(openMode);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_OPENREMOTEBITMAP, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, bitmapId, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        OpenModeMarshaller.Encode(msg.Writer, openMode, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        Dus.Assert(result != null, "The connection was lost unexpectedly during method call but 'BamiSession.OpenRemoteBitmap' has a return value or out params!");
        Ixvera.IFace.Bmmi.FileInfo returnValue = Ixvera.IFace.Bmmi.FileInfoMarshaller.Decode(result.Reader, mConnectionHandler, mBrokers);
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
        return returnValue;
    }

    /// <summary>
    /// The reply is awaited but carries nothing, so it is only freed.
    /// </summary>
    public void CloseRemoteBitmap(int bitmapId, string ripUnitId) {
        var length=9;
        length+=IntMarshaller.SizeOf(bitmapId);
        length+=StringMarshaller.SizeOf(ripUnitId);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_CLOSEREMOTEBITMAP, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, bitmapId, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Same layout as CloseRemoteBitmap; only the function id differs, and that is what the stub
    /// switches on.
    /// </summary>
    public void ReleaseRemoteBitmap(int bitmapId, string ripUnitId) {
        var length=9;
        length+=IntMarshaller.SizeOf(bitmapId);
        length+=StringMarshaller.SizeOf(ripUnitId);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_RELEASEREMOTEBITMAP, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, bitmapId, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sends only ripUnitId; the returned path is decoded with StringMarshaller from the reply
    /// before the reply is freed.
    /// </summary>
    public System.String GetRemoteFilePath(string ripUnitId) {
        var length=9;
        length+=StringMarshaller.SizeOf(ripUnitId);
        ByteStream msg = mConnectionHandler.Allocate(length);
        IntMarshaller.Encode(msg.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(msg.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(msg.Writer, (int)FunctionID.BAMISESSION_GETREMOTEFILEPATH, mConnectionHandler);
        StringMarshaller.Encode(msg.Writer, ripUnitId, mConnectionHandler);
        ByteStream result = mConnectionHandler.Send(msg, true); // waiting for the result
        Dus.Assert(result != null, "The connection was lost unexpectedly during method call but 'BamiSession.GetRemoteFilePath' has a return value or out params!");
        System.String returnValue = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(result.Reader, mConnectionHandler);
        mConnectionHandler.Free(result);
        GC.KeepAlive(this);
        return returnValue;
    }
}
}
