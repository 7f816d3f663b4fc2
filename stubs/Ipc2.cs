// Stand-in for the IPC framework (Ixvera.Proglibs.Ipc2): two ConnectionHandler ends in one process
// carry each message as bytes, with the stub and proxy tables and the marshallers the BAMI library
// calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
  public interface IStub
  {
    int Id { get; }
    object Key { get; }
    ByteStream Receive( ByteStream data, ConnectionHandler ch );
    void IncreaseReferenceCount();
    int DecreaseReferenceCount( int amount );
  }

  public interface IProxy
  {
    int StubId { get; }
    void ReleaseReferences();
    void IncreaseReferenceCount();
  }

  /// <summary>
  /// A buffer of fixed size, written through Writer and read through Reader.
  /// </summary>
  public class ByteStream
  {
    private readonly MemoryStream mBuffer;
    public ByteStream( byte[] buffer )
    {
      mBuffer = new MemoryStream( buffer );
      Writer = new BinaryWriter( mBuffer );
      Reader = new BinaryReader( mBuffer );
    }
    public BinaryWriter Writer { get; }
    public BinaryReader Reader { get; }
    internal byte[] ToArray()
    {
      return mBuffer.ToArray();
    }
    internal void Free()
    {
      mBuffer.Dispose();
    }
  }

  /// <summary>
  /// One end of a connection. Both ends live in one process: Send hands the message's bytes to the
  /// other end, which runs the stub named by the first four bytes and hands its reply back.
  /// </summary>
  public class ConnectionHandler
  {
    private readonly Dictionary<int, (IStub Stub, Type Type)> mStubs = new Dictionary<int, (IStub, Type)>();
    private readonly Dictionary<int, IProxy> mProxies = new Dictionary<int, IProxy>();
    private readonly Dictionary<string, byte> mModules = new Dictionary<string, byte>();
    private ConnectionHandler mOther;
    private int mLastStubId = 0;

    public ConnectionHandler( bool isServer )
    {
      IsServer = isServer;
    }
    public bool IsServer { get; }
    public bool IsConnected
    {
      get { return mOther != null; }
    }

    public void Connect( ConnectionHandler other )
    {
      mOther = other;
      other.mOther = this;
    }

    public byte GetModuleId( string name )
    {
      lock( mModules )
      {
        if( !mModules.TryGetValue( name, out byte id ) )
        {
          id = (byte)( mModules.Count + 1 );
          mModules.Add( name, id );
        }
        return id;
      }
    }

    public ByteStream Allocate( int size )
    {
      return new ByteStream( new byte[size] );
    }
    public void Free( ByteStream stream )
    {
      stream?.Free();
    }

    /// <summary>
    /// The other end answers before Send returns, so every call waits for its reply. Returns null
    /// when this end is not connected.
    /// </summary>
    public ByteStream Send( ByteStream msg, bool wait )
    {
      ConnectionHandler other = mOther;
      if( other == null )
      {
        Free( msg );
        return null;
      }
      ByteStream data = new ByteStream( msg.ToArray() );
      Free( msg );
      int stubId = IntMarshaller.Decode( data.Reader, other );
      IStub stub = other.GetStub( stubId );
      if( stub == null )
      {
        throw new InvalidDataException( "No stub with id " + stubId );
      }
      ByteStream reply = stub.Receive( data, other );
      ByteStream result = new ByteStream( reply.ToArray() );
      other.Free( reply );
      return result;
    }

    /// <summary>
    /// The same key and type give the same stub again, with one more reference.
    /// </summary>
    public IStub GetOrCreateStub( object key, Type type, Func<object, int, ConnectionHandler, IStub> create )
    {
      lock( mStubs )
      {
        foreach( (IStub Stub, Type Type) entry in mStubs.Values )
        {
          if( ReferenceEquals( entry.Stub.Key, key ) && entry.Type == type )
          {
            entry.Stub.IncreaseReferenceCount();
            return entry.Stub;
          }
        }
        IStub stub = create( key, ++mLastStubId, this );
        mStubs.Add( stub.Id, ( stub, type ) );
        return stub;
      }
    }

    public IStub GetStub( int id )
    {
      lock( mStubs )
      {
        return mStubs.TryGetValue( id, out (IStub Stub, Type Type) entry ) ? entry.Stub : null;
      }
    }

    /// <summary>
    /// Drops the stub once no reference is left.
    /// </summary>
    public void DecreaseStubReferenceCount( IStub stub, int amount, Type type )
    {
      lock( mStubs )
      {
        if( stub.DecreaseReferenceCount( amount ) == 0 )
        {
          mStubs.Remove( stub.Id );
        }
      }
    }

    /// <summary>
    /// The same stub id gives the same proxy again, with one more reference.
    /// </summary>
    public IProxy GetOrCreateProxy( int stubId, Func<int, ConnectionHandler, IProxy> create )
    {
      lock( mProxies )
      {
        if( mProxies.TryGetValue( stubId, out IProxy proxy ) )
        {
          proxy.IncreaseReferenceCount();
          return proxy;
        }
        proxy = create( stubId, this );
        mProxies.Add( stubId, proxy );
        return proxy;
      }
    }

    public void RemoveProxy( int stubId )
    {
      lock( mProxies )
      {
        mProxies.Remove( stubId );
      }
    }
  }

  public static class IntMarshaller
  {
    public static int SizeOf( int value )
    {
      return sizeof( int );
    }
    public static void Encode( BinaryWriter toSend, int value, ConnectionHandler ch )
    {
      toSend.Write( value );
    }
    public static int Decode( BinaryReader data, ConnectionHandler ch )
    {
      return data.ReadInt32();
    }
  }

  public static class ByteMarshaller
  {
    public static void Encode( BinaryWriter toSend, byte value, ConnectionHandler ch )
    {
      toSend.Write( value );
    }
    public static byte Decode( BinaryReader data, ConnectionHandler ch )
    {
      return data.ReadByte();
    }
  }

  public static class BoolMarshaller
  {
    public static int SizeOf( bool value )
    {
      return 1;
    }
    public static void Encode( BinaryWriter toSend, bool value, ConnectionHandler ch )
    {
      toSend.Write( value );
    }
    public static bool Decode( BinaryReader data, ConnectionHandler ch )
    {
      return data.ReadBoolean();
    }
  }

  /// <summary>
  /// A 4-byte length, -1 for null, then the UTF-8 bytes.
  /// </summary>
  public static class StringMarshaller
  {
    public static int SizeOf( string value )
    {
      return sizeof( int ) + ( value == null ? 0 : Encoding.UTF8.GetByteCount( value ) );
    }
    public static void Encode( BinaryWriter toSend, string value, ConnectionHandler ch )
    {
      if( value == null )
      {
        toSend.Write( -1 );
        return;
      }
      byte[] bytes = Encoding.UTF8.GetBytes( value );
      toSend.Write( bytes.Length );
      toSend.Write( bytes );
    }
    public static string Decode( BinaryReader data, ConnectionHandler ch )
    {
      int length = data.ReadInt32();
      return length < 0 ? null : Encoding.UTF8.GetString( data.ReadBytes( length ) );
    }
  }
}
