/*
 * Receives messages for one IBamiClient instance. Receive reads the module id and function id,
 * then decodes the arguments in the order the proxy wrote them. It frees the request, calls the
 * instance and builds a reply that is empty for void methods and holds the encoded result
 * otherwise. Remove-ref messages instead lower the stub's reference count through the connection
 * handler, which is given the stub and the interface type. The count starts at 1 and changes only
 * through IncreaseReferenceCount and DecreaseReferenceCount.
 */
using System.IO;
using System.Collections.Generic;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;


namespace Ixvera.IFace.Bami
{
internal class BamiClientStub : IStub
{
  internal BamiClientStub( object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBamiClient instance )
  {
    mModuleId = ch.GetModuleId( "bami" );
    Key = key;
    Id = id;
    mConnection = ch;
    mBrokers = brokers;
    Instance = instance;
  }
  
  internal IBamiClient Instance { get; }
  public int Id { get; }
  
  public object Key { get; }
  /// <summary>
  /// Every method id is logged, whatever its value.
  /// </summary>
  public bool LogCall( int methodId )
  {
    return true;
  }
  public ByteStream Receive( ByteStream data, ConnectionHandler ch )
  {
    ByteStream returnStream = null;
    // The module id byte is read only to advance the reader; its value is not checked.
    ByteMarshaller.Decode( data.Reader, ch );
    int functionID = IntMarshaller.Decode( data.Reader, ch );
    switch( (FunctionID)functionID )
    {
      case FunctionID.BAMICLIENT__REMOVE_REF :
      {
        // The proxy sends its whole reference count as this amount, so one message can drop
        // several references.
        int amount = IntMarshaller.Decode( data.Reader, ch );
        DecreaseReferenceCountLocked( amount );
        returnStream = ch.Allocate( 0 );
        ch.Free( data );
        break;
      }
      case FunctionID.BAMICLIENT_SETBITMAPPERSISTENCY :
      {
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        string ripUnitId = StringMarshaller.Decode( data.Reader, ch );
        // The request is freed once its arguments are decoded, before the instance call runs.
        ch.Free( data );
        Instance.SetBitmapPersistency( bitmapId, ripUnitId );
        // An empty reply still gives the proxy a stream back to complete the call.
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_SETBITMAPSPERSISTENCY :
      {
        List<BitmapIdData> ids = BitmapListMarshaller.Decode( data.Reader, ch, mBrokers );
        ch.Free( data );
        Instance.SetBitmapsPersistency( ids );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_CLEARBITMAPPERSISTENCY :
      {
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        string ripUnitId = StringMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Instance.ClearBitmapPersistency( bitmapId, ripUnitId );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_CLEARBITMAPSPERSISTENCY :
      {
        List<BitmapIdData> ids = BitmapListMarshaller.Decode( data.Reader, ch, mBrokers );
        ch.Free( data );
        Instance.ClearBitmapsPersistency( ids );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_ATTACHBITMAP :
      {
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        string ripUnitId = StringMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Bmmi.BitmapInfo returnValue = Instance.AttachBitmap( bitmapId, ripUnitId );
        // The reply is sized from the result's marshaller and holds only that value.
        int size = 0;
        size += Bmmi.BitmapInfoMarshaller.SizeOf( returnValue );
        returnStream = ch.Allocate( size );
        Bmmi.BitmapInfoMarshaller.Encode( returnStream.Writer, returnValue, ch, mBrokers );
      
        break;
      }
      case FunctionID.BAMICLIENT_OPENBITMAP :
      {
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        string ripUnitId = StringMarshaller.Decode( data.Reader, ch );
        Bmmi.OpenMode openMode = Bmmi.OpenModeMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Bmmi.FileInfo returnValue = Instance.OpenBitmap( bitmapId, ripUnitId, openMode );
        int size = 0;
        size += Bmmi.FileInfoMarshaller.SizeOf( returnValue );
        returnStream = ch.Allocate( size );
        Bmmi.FileInfoMarshaller.Encode( returnStream.Writer, returnValue, ch, mBrokers );
      
        break;
      }
      case FunctionID.BAMICLIENT_CLOSEBITMAP :
      {
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        string ripUnitId = StringMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Instance.CloseBitmap( bitmapId, ripUnitId );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_RELEASEBITMAP :
      {
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        string ripUnitId = StringMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Instance.ReleaseBitmap( bitmapId, ripUnitId );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_BITMAPDELETED :
      {
        int ripId = IntMarshaller.Decode( data.Reader, ch );
        int bitmapId = IntMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Instance.BitmapDeleted( ripId, bitmapId );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_ENABLECLOSEONCRASH :
      {
        bool enableCloseOnCrash = BoolMarshaller.Decode( data.Reader, ch );
        ch.Free( data );
        Instance.EnableCloseOnCrash( enableCloseOnCrash );
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      case FunctionID.BAMICLIENT_FLUSHIPC :
      {
        ch.Free( data );
        Instance.FlushIPC();
        returnStream = ch.Allocate( 0 );
      
        break;
      }
      default :
      {
        // An unknown function id is fatal rather than skipped, since the bytes after it cannot be
        // read without knowing the method.
        Dus.Fatal( "Unsupported method: " + functionID );
        break;
      }
    }
    return returnStream;
  }
  public void IncreaseReferenceCount()
  {
    ++mReferenceCount;
  }
  /// <summary>
  /// Returns the remaining count. The assert fires if more is removed than was added, for example a
  /// count of 1 minus an amount of 2.
  /// </summary>
  public int DecreaseReferenceCount( int amount )
  {
    mReferenceCount -= amount;
    Dus.Assert( mReferenceCount >= 0, "Negative reference count" );
    return mReferenceCount;
  }
  private void DecreaseReferenceCountLocked( int amount )
  {
    // Goes through the connection handler, passing this stub and the interface type, instead of
    // changing mReferenceCount directly.
    mConnection.DecreaseStubReferenceCount( this, amount, typeof( IBamiClient ) );
  }
  private readonly byte mModuleId;
  private readonly ConnectionHandler mConnection;
  private readonly IInterfaceBrokers mBrokers;
  /// <summary>
  /// Starts at 1, the same as the proxy's initial count.
  /// </summary>
  private int mReferenceCount = 1;
}
}
