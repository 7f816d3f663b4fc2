/*
 * Forwards each IBamiClient call over an IPC connection. Every method sizes a buffer and writes a
 * header of stub id, module id and function id, followed by its encoded arguments. It then sends
 * the buffer and gets back a reply stream. Calls with a return value decode it from that reply,
 * and the others free it unread. The proxy also counts the references it holds. When it is
 * released, by an explicit call or by the finalizer, it reports that count to the remote stub in a
 * remove-ref message and unregisters itself from the connection handler.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;


namespace Ixvera.IFace.Bami
{
internal class BamiClientProxy : IBamiClient, IProxy
{
  internal BamiClientProxy( int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers )
    {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;
      // The module id is looked up once here and written into the header of every message this
      // proxy sends.
      mModuleId = mConnectionHandler.GetModuleId( "bami" );
    }
    
    /// <summary>
    /// If ReleaseReferences has not run yet, the finalizer runs it. Exceptions are swallowed
    /// because one escaping a finalizer would end the process.
    /// </summary>
    ~BamiClientProxy()
    {
      try
      {
        if( !mDisposed )
        {
          ReleaseReferences();
        }
      }
      catch( Exception )
      {}
    }
    public void ReleaseReferences()
    {
      // This is set first so that the finalizer, which checks the flag, does not release again
      // after an explicit call.
      mDisposed = true;
      // When disconnected, no message is sent, but the proxy is still removed from the handler
      // below.
      if( mConnectionHandler.IsConnected )
      {
        // 13 bytes is the 9-byte header plus the encoded reference count.
        ByteStream toSend = mConnectionHandler.Allocate( 13 );
        IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
        ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
        IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT__REMOVE_REF, mConnectionHandler );
        // The whole accumulated count goes in one message, so the stub subtracts it in a single
        // step. For example, after two IncreaseReferenceCount calls this is 3.
        IntMarshaller.Encode( toSend.Writer, mReferenceCount, mConnectionHandler );
        ByteStream released = mConnectionHandler.Send( toSend, true );
        mConnectionHandler.Free( released );
      }
      mConnectionHandler.RemoveProxy( StubId );
    }
    public int StubId { get; }
    
    public void IncreaseReferenceCount()
    {
      // Locked so that concurrent increments are not lost.
      lock( this )
      {
        ++mReferenceCount;
      }
    }
    public void SetBitmapPersistency( int bitmapId, string ripUnitId )
    {
      // 9 is the fixed header: stub id, module id byte and function id. Each argument's marshalled
      // size is added so the allocation covers the whole message.
      int size = 9;
      size += IntMarshaller.SizeOf( bitmapId );
      size += StringMarshaller.SizeOf( ripUnitId );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      // The header order is fixed. The argument order after it must match the order in which the
      // stub's case for this function id decodes them.
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_SETBITMAPPERSISTENCY, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      StringMarshaller.Encode( toSend.Writer, ripUnitId, mConnectionHandler );
      // The reply to a void call carries no data, so it is only freed.
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      // Keeps the proxy reachable until the call has completed, so the finalizer cannot release
      // the remote reference in the middle of the call.
      GC.KeepAlive( this );
    }
    public void SetBitmapsPersistency( List<BitmapIdData> ids )
    {
      int size = 9;
      // The list size includes its count prefix as well as every entry.
      size += BitmapListMarshaller.SizeOf( ids );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_SETBITMAPSPERSISTENCY, mConnectionHandler );
      // Written as a count followed by each entry's rip unit id and bitmap id.
      BitmapListMarshaller.Encode( toSend.Writer, ids, mConnectionHandler, mBrokers );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    public void ClearBitmapPersistency( int bitmapId, string ripUnitId )
    {
      int size = 9;
      size += IntMarshaller.SizeOf( bitmapId );
      size += StringMarshaller.SizeOf( ripUnitId );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_CLEARBITMAPPERSISTENCY, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      StringMarshaller.Encode( toSend.Writer, ripUnitId, mConnectionHandler );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    public void ClearBitmapsPersistency( List<BitmapIdData> ids )
    {
      int size = 9;
      size += BitmapListMarshaller.SizeOf( ids );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_CLEARBITMAPSPERSISTENCY, mConnectionHandler );
      BitmapListMarshaller.Encode( toSend.Writer, ids, mConnectionHandler, mBrokers );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    public Bmmi.BitmapInfo AttachBitmap( int bitmapId, string ripUnitId )
    {
      int size = 9;
      size += IntMarshaller.SizeOf( bitmapId );
      size += StringMarshaller.SizeOf( ripUnitId );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_ATTACHBITMAP, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      StringMarshaller.Encode( toSend.Writer, ripUnitId, mConnectionHandler );
      ByteStream returnStream = mConnectionHandler.Send( toSend, true );
      // A null reply means the connection was lost. The assert stops here because there is nothing
      // to decode the result from.
      Dus.Assert( returnStream != null, "The connection was lost unexpectedly during method call but 'BamiClient.AttachBitmap' has a return value or out params!" );
      // The result is decoded before the reply is freed, because the reader reads from that
      // stream.
      Bmmi.BitmapInfo returnValue = Bmmi.BitmapInfoMarshaller.Decode( returnStream.Reader, mConnectionHandler, mBrokers );
      mConnectionHandler.Free( returnStream );
      GC.KeepAlive( this );
      return returnValue;
    }
    public Bmmi.FileInfo OpenBitmap( int bitmapId, string ripUnitId, Bmmi.OpenMode openMode )
    {
      int size = 9;
      size += IntMarshaller.SizeOf( bitmapId );
      size += StringMarshaller.SizeOf( ripUnitId );
      // The open mode adds its own encoded size after the two identifying arguments.
      size += Bmmi.OpenModeMarshaller.SizeOf( openMode );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_OPENBITMAP, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      StringMarshaller.Encode( toSend.Writer, ripUnitId, mConnectionHandler );
      Bmmi.OpenModeMarshaller.Encode( toSend.Writer, openMode, mConnectionHandler );
      ByteStream returnStream = mConnectionHandler.Send( toSend, true );
      Dus.Assert( returnStream != null, "The connection was lost unexpectedly during method call but 'BamiClient.OpenBitmap' has a return value or out params!" );
      Bmmi.FileInfo returnValue = Bmmi.FileInfoMarshaller.Decode( returnStream.Reader, mConnectionHandler, mBrokers );
      mConnectionHandler.Free( returnStream );
      GC.KeepAlive( this );
      return returnValue;
    }
    public void CloseBitmap( int bitmapId, string ripUnitId )
    {
      int size = 9;
      size += IntMarshaller.SizeOf( bitmapId );
      size += StringMarshaller.SizeOf( ripUnitId );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_CLOSEBITMAP, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      StringMarshaller.Encode( toSend.Writer, ripUnitId, mConnectionHandler );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    public void ReleaseBitmap( int bitmapId, string ripUnitId )
    {
      int size = 9;
      size += IntMarshaller.SizeOf( bitmapId );
      size += StringMarshaller.SizeOf( ripUnitId );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_RELEASEBITMAP, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      StringMarshaller.Encode( toSend.Writer, ripUnitId, mConnectionHandler );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    /// <summary>
    /// Both arguments are ints here, written rip id first, and the stub's case decodes them in that
    /// same order.
    /// </summary>
    public void BitmapDeleted( int ripId, int bitmapId )
    {
      int size = 9;
      size += IntMarshaller.SizeOf( ripId );
      size += IntMarshaller.SizeOf( bitmapId );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_BITMAPDELETED, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, ripId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, bitmapId, mConnectionHandler );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    public void EnableCloseOnCrash( bool enableCloseOnCrash )
    {
      int size = 9;
      size += BoolMarshaller.SizeOf( enableCloseOnCrash );
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_ENABLECLOSEONCRASH, mConnectionHandler );
      BoolMarshaller.Encode( toSend.Writer, enableCloseOnCrash, mConnectionHandler );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    public void FlushIPC()
    {
      // Only the header is sent; this call has no arguments.
      int size = 9;
      ByteStream toSend = mConnectionHandler.Allocate( size );
      IntMarshaller.Encode( toSend.Writer, StubId, mConnectionHandler );
      ByteMarshaller.Encode( toSend.Writer, mModuleId, mConnectionHandler );
      IntMarshaller.Encode( toSend.Writer, (int)FunctionID.BAMICLIENT_FLUSHIPC, mConnectionHandler );
      ByteStream released = mConnectionHandler.Send( toSend, true );
      mConnectionHandler.Free( released );
      GC.KeepAlive( this );
    }
    
    private readonly ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    private byte mModuleId;
    
    /// <summary>
    /// True once ReleaseReferences has run. Only the finalizer checks it.
    /// </summary>
    private bool mDisposed = false;
    /// <summary>
    /// Starts at 1 and is only ever increased here. Its final value is sent in the remove-ref
    /// message.
    /// </summary>
    private int mReferenceCount = 1;
}
}
