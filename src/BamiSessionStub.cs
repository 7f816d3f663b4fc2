/*
 * Receives calls for one IBamiSession instance and turns them into method calls on it. Receive
 * reads the module id and function id, decodes the arguments in the order the proxy wrote them,
 * frees the request, runs the method on Instance and returns a reply sized to the result, empty
 * for void methods. A REMOVE_REF request instead lowers the stub's reference count through the
 * connection handler, which is given the stub, the amount and the interface type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Bmmi;

namespace Ixvera.IFace.Bami {

internal class BamiSessionStub : IStub {
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
    /// <summary>
    /// Key and id come from the caller; the module id is looked up under the same name the proxy
    /// uses, "bami".
    /// </summary>
    internal BamiSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBamiSession instance)
    {
        mModuleId = ch.GetModuleId("bami");
        Key = key;
        Id = id;
        mConnection = ch;
        mBrokers = brokers;
        Instance = instance;
    }

    internal IBamiSession Instance { get; }
    public int Id { get; }
    public object Key { get; }

    /// <summary>
    /// Returns true for every method id.
    /// </summary>
    public bool LogCall(int methodId) {
        return true;
    }

    /// <summary>
    /// Reading starts at the module id; the stub id the proxy wrote ahead of it is not read here.
    /// Every known function id gets a reply, even an empty one, because the proxy blocks until it
    /// arrives.
    /// </summary>
    public ByteStream Receive(ByteStream data, ConnectionHandler ch) {
        ByteStream returnValue = null;
        // Read only to move the reader forward; the value is discarded.
        Ixvera.Proglibs.Ipc2.ByteMarshaller.Decode(data.Reader, ch); // moduleId
        int function = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
        switch ((FunctionID) function) {
        // The count is the proxy's whole reference count, so one message can take several
        // references away.
        case FunctionID.BAMISESSION__REMOVE_REF: { // _RemoveRef (IXVERA::Proglibs::Ipc2::Void)
            int count = IntMarshaller.Decode(data.Reader, ch);
            DecreaseReferenceCountLocked(count);
            returnValue = ch.Allocate(0);
            ch.Free(data);
            break;
        }
        case FunctionID.BAMISESSION_UNREGISTERCLIENT: { // UnregisterClient (IXVERA::Proglibs::Ipc2::Void)
            // There are no arguments to read, so the request is freed before the call.
            ch.Free(data);
            Instance.UnregisterClient();
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_BITMAPCREATED: { // BitmapCreated (IXVERA::Proglibs::Ipc2::Void)
            int bitmapId = IntMarshaller.Decode(data.Reader, ch);
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            // The request is freed once all arguments are decoded and before the instance runs, so
            // it is not held during the call.
            ch.Free(data);
            Instance.BitmapCreated(bitmapId, ripUnitId);
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_BITMAPSRECOVERED: { // BitmapsRecovered (IXVERA::Proglibs::Ipc2::Void)
            System.Collections.Generic.List<BitmapIdData> ids = BitmapListMarshaller.Decode(data.Reader, ch, mBrokers);
            Boolean allBitmapsRecovered = BoolMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            Instance.BitmapsRecovered(ids, allBitmapsRecovered);
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_BITMAPDELETED: { // BitmapDeleted (IXVERA::Proglibs::Ipc2::Void)
            int bitmapId = IntMarshaller.Decode(data.Reader, ch);
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            Instance.BitmapDeleted(bitmapId, ripUnitId);
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_BITMAPSDELETED: { // BitmapsDeleted (IXVERA::Proglibs::Ipc2::Void)
            System.Collections.Generic.List<BitmapIdData> ids = BitmapListMarshaller.Decode(data.Reader, ch, mBrokers);
            ch.Free(data);
            Instance.BitmapsDeleted(ids);
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_ATTACHTOREMOTEBITMAP: { // AttachToRemoteBitmap (IXVERA.IFace.Bmmi.BitmapInfo)
            int bitmapId = IntMarshaller.Decode(data.Reader, ch);
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            Ixvera.IFace.Bmmi.BitmapInfo toReturn = Instance.AttachToRemoteBitmap(bitmapId, ripUnitId);
            // The reply is sized from the returned BitmapInfo before that value is encoded into
            // it.
            int length=0;
            length+=Ixvera.IFace.Bmmi.BitmapInfoMarshaller.SizeOf(toReturn);
            returnValue = ch.Allocate(length);
            Ixvera.IFace.Bmmi.BitmapInfoMarshaller.Encode(returnValue.Writer, toReturn, ch, mBrokers);
            break;
        }
        case FunctionID.BAMISESSION_OPENREMOTEBITMAP: { // OpenRemoteBitmap (IXVERA.IFace.Bmmi.FileInfo)
            int bitmapId = IntMarshaller.Decode(data.Reader, ch);
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            Ixvera.IFace.Bmmi.OpenMode openMode = OpenModeMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            Ixvera.IFace.Bmmi.FileInfo toReturn = Instance.OpenRemoteBitmap(bitmapId, ripUnitId, openMode);
            int length=0;
            length+=Ixvera.IFace.Bmmi.FileInfoMarshaller.SizeOf(toReturn);
            returnValue = ch.Allocate(length);
            Ixvera.IFace.Bmmi.FileInfoMarshaller.Encode(returnValue.Writer, toReturn, ch, mBrokers);
            break;
        }
        case FunctionID.BAMISESSION_CLOSEREMOTEBITMAP: { // CloseRemoteBitmap (IXVERA::Proglibs::Ipc2::Void)
            int bitmapId = IntMarshaller.Decode(data.Reader, ch);
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            Instance.CloseRemoteBitmap(bitmapId, ripUnitId);
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_RELEASEREMOTEBITMAP: { // ReleaseRemoteBitmap (IXVERA::Proglibs::Ipc2::Void)
            int bitmapId = IntMarshaller.Decode(data.Reader, ch);
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            Instance.ReleaseRemoteBitmap(bitmapId, ripUnitId);
            returnValue = ch.Allocate(0);
            break;
        }
        case FunctionID.BAMISESSION_GETREMOTEFILEPATH: { // GetRemoteFilePath (IXVERA::String)
            string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
            ch.Free(data);
            string toReturn = Instance.GetRemoteFilePath(ripUnitId);
            int length=0;
            // Sized from the returned string, which the proxy decodes with the same
            // StringMarshaller.
            length+=Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(toReturn);
            returnValue = ch.Allocate(length);
            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(returnValue.Writer, toReturn, ch);
            break;
        }
        default:
            // An unknown function id is fatal, and returnValue stays null.
            Dus.Fatal("Unsupported method: " + function);
            break;
      }

      return returnValue;
    }

    /// <summary>
    /// Starts at 1, like the proxy's own count.
    /// </summary>
    private int mReferenceCount = 1;
    /// <summary>
    /// Raises the count that DecreaseReferenceCount later lowers.
    /// </summary>
    public void IncreaseReferenceCount() {
        mReferenceCount++;
    }

    /// <summary>
    /// Subtracts the amount and returns what is left; with a count of 3 and an amount of 3 it
    /// returns 0. A negative result fails the assert.
    /// </summary>
    public int DecreaseReferenceCount(int amount) {
        mReferenceCount -= amount;
        Dus.Assert(mReferenceCount >= 0, "Negative reference count");
        return mReferenceCount;
    }

    /// <summary>
    /// Does not change the count itself; it hands the stub, the amount and the IBamiSession type to
    /// the connection handler.
    /// </summary>
    private void DecreaseReferenceCountLocked(int amount) {
        mConnection.DecreaseStubReferenceCount(this, amount, typeof(IBamiSession));
    }
}
}
