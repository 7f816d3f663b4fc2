/*
 * Runs the BAMI proxies and stubs over two connected ConnectionHandler ends and checks with xUnit
 * that calls and answers cross both ways. It also checks that reference counts add and drop stubs,
 * and that BitmapIdData and bitmap lists keep their values when marshalled. xUnit builds a fresh
 * instance for each test, so each test starts with newly connected ends, one session stub and its
 * proxy on the RIP end. One Recorder plays the manager and another the RIP; their call logs and
 * argument-derived answers show what arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.IFace.Bami;
using Ixvera.IFace.Bmmi;
using Ixvera.Proglibs.Ipc2;
using Xunit;
using FileInfo = Ixvera.IFace.Bmmi.FileInfo;

public class BamiTests
{
  class Brokers : Ixvera.IFace.Bami.IInterfaceBrokers
  {
    public IBamiBroker Bami { get; } = new InterfaceBroker();
  }

  /// <summary>
  /// Records each call it gets; its answers are made from the arguments.
  /// </summary>
  class Recorder : IBamiSession, IBamiClient
  {
    public List<string> Calls = new List<string>();
    /// <summary>
    /// Log("BitmapCreated", 1, "r1") adds "BitmapCreated(1, r1)"; the expected lists in the tests
    /// use this exact format.
    /// </summary>
    void Log( string call, params object[] args )
    {
      Calls.Add( call + "(" + string.Join( ", ", args ) + ")" );
    }
    public void ReleaseReferences() { Log( "ReleaseReferences" ); }
    public void IncreaseReferenceCount() { Log( "IncreaseReferenceCount" ); }
    public void UnregisterClient() { Log( "UnregisterClient" ); }
    public void BitmapCreated( int bitmapId, string ripUnitId ) { Log( "BitmapCreated", bitmapId, ripUnitId ); }
    /// <summary>
    /// Entries are joined with "|" so they stay apart from the ", " between arguments.
    /// </summary>
    public void BitmapsRecovered( List<BitmapIdData> ids, bool all ) { Log( "BitmapsRecovered", string.Join( "|", ids ), all ); }
    public void BitmapDeleted( int bitmapId, string ripUnitId ) { Log( "BitmapDeleted", bitmapId, ripUnitId ); }
    public void BitmapsDeleted( List<BitmapIdData> ids ) { Log( "BitmapsDeleted", string.Join( "|", ids ) ); }
    /// <summary>
    /// The manager's requests reuse the RIP's answers, so both directions share one rule for
    /// expected values.
    /// </summary>
    public BitmapInfo AttachToRemoteBitmap( int bitmapId, string ripUnitId ) { return AttachBitmap( bitmapId, ripUnitId ); }
    public FileInfo OpenRemoteBitmap( int bitmapId, string ripUnitId, OpenMode openMode ) { return OpenBitmap( bitmapId, ripUnitId, openMode ); }
    public void CloseRemoteBitmap( int bitmapId, string ripUnitId ) { Log( "CloseRemoteBitmap", bitmapId, ripUnitId ); }
    public void ReleaseRemoteBitmap( int bitmapId, string ripUnitId ) { Log( "ReleaseRemoteBitmap", bitmapId, ripUnitId ); }
    public string GetRemoteFilePath( string ripUnitId ) { return "/files/" + ripUnitId; }
    /// <summary>
    /// Takes two ints, which sets it apart from the session's BitmapDeleted(int, string); both log
    /// under the same name.
    /// </summary>
    public void BitmapDeleted( int ripId, int bitmapId ) { Log( "BitmapDeleted", ripId, bitmapId ); }
    public void EnableCloseOnCrash( bool enable ) { Log( "EnableCloseOnCrash", enable ); }
    public void FlushIPC() { Log( "FlushIPC" ); }
    public void SetBitmapPersistency( int bitmapId, string ripUnitId ) { Log( "SetBitmapPersistency", bitmapId, ripUnitId ); }
    public void SetBitmapsPersistency( List<BitmapIdData> ids ) { Log( "SetBitmapsPersistency", string.Join( "|", ids ) ); }
    public void ClearBitmapPersistency( int bitmapId, string ripUnitId ) { Log( "ClearBitmapPersistency", bitmapId, ripUnitId ); }
    public void ClearBitmapsPersistency( List<BitmapIdData> ids ) { Log( "ClearBitmapsPersistency", string.Join( "|", ids ) ); }
    /// <summary>
    /// (7, "rip") gives Width 7 and Height 3.
    /// </summary>
    public BitmapInfo AttachBitmap( int bitmapId, string ripUnitId ) { return new BitmapInfo() { Width = bitmapId, Height = ripUnitId.Length }; }
    /// <summary>
    /// (8, "r1", Write) gives "r1/8/Write".
    /// </summary>
    public FileInfo OpenBitmap( int bitmapId, string ripUnitId, OpenMode openMode ) { return new FileInfo() { Path = ripUnitId + "/" + bitmapId + "/" + openMode }; }
    public void CloseBitmap( int bitmapId, string ripUnitId ) { Log( "CloseBitmap", bitmapId, ripUnitId ); }
    public void ReleaseBitmap( int bitmapId, string ripUnitId ) { Log( "ReleaseBitmap", bitmapId, ripUnitId ); }
  }

  readonly ConnectionHandler bamiEnd = new ConnectionHandler( true );
  readonly ConnectionHandler ripEnd = new ConnectionHandler( false );
  readonly Brokers brokers = new Brokers();
  readonly Recorder manager = new Recorder();
  readonly Recorder rip = new Recorder();
  readonly IStub sessionStub;
  readonly IBamiSession sessionProxy;
  /// <summary>
  /// The second entry has a null RipUnitId, so the null string case crosses the wire; it prints as
  /// 'none'.
  /// </summary>
  readonly List<BitmapIdData> ids = new List<BitmapIdData>() { new BitmapIdData() { RipUnitId = "r1", BitmapId = 1 }, new BitmapIdData() { RipUnitId = null, BitmapId = 2 } };

  /// <summary>
  /// The ends are connected before the stub and proxy are made, so a proxy call can reach the BAMI
  /// end.
  /// </summary>
  public BamiTests()
  {
    ripEnd.Connect( bamiEnd );
    sessionStub = MakeSessionStub();
    sessionProxy = SessionProxy( ripEnd, sessionStub.Id );
  }

  IStub MakeSessionStub()
  {
    // With the same manager key and type, a second call returns this stub with one more reference;
    // the release test relies on this.
    return bamiEnd.GetOrCreateStub( manager, typeof( IBamiSession ), ( key, id, ch ) => brokers.Bami.MakeBamiSessionStub( key, id, ch, brokers, manager ) );
  }

  IBamiSession SessionProxy( ConnectionHandler end, int stubId )
  {
    // The same end and stub id return the existing proxy with one more reference, unless a release
    // has removed it.
    return (IBamiSession)end.GetOrCreateProxy( stubId, ( id, ch ) => brokers.Bami.MakeBamiSessionProxy( id, ch, brokers ) );
  }

  /// <summary>
  /// Encodes on one end and decodes on the other through a single buffer sized by SizeOf. The
  /// rewind is needed because writer and reader share the stream.
  /// </summary>
  static IBamiClient HandOver( IBamiClient client, ConnectionHandler from, ConnectionHandler to, Brokers brokers )
  {
    ByteStream msg = from.Allocate( BamiClientMarshaller.SizeOf( client ) );
    BamiClientMarshaller.Encode( msg.Writer, client, from, brokers );
    msg.Reader.BaseStream.Position = 0;
    return BamiClientMarshaller.Decode( msg.Reader, to, brokers );
  }

  /// <summary>
  /// Each call hands the same Recorder across again, so it counts one more reference on both the
  /// client stub and its proxy.
  /// </summary>
  IBamiClient ClientProxy()
  {
    return HandOver( rip, ripEnd, bamiEnd, brokers );
  }

  [Fact]
  public void SessionReportsReachTheManager()
  {
    sessionProxy.BitmapCreated( 1, "r1" );
    sessionProxy.BitmapsRecovered( ids, true );
    sessionProxy.BitmapDeleted( 3, "r2" );
    sessionProxy.BitmapsDeleted( ids );
    sessionProxy.CloseRemoteBitmap( 4, "r1" );
    sessionProxy.ReleaseRemoteBitmap( 5, "r1" );
    sessionProxy.UnregisterClient();
    // The log order must match the call order, and the list entries must arrive intact, null unit
    // id included.
    Assert.Equal( new[] {
      "BitmapCreated(1, r1)",
      "BitmapsRecovered(BitmapIdData; ripUnitId=r1; bitmapId=1|BitmapIdData; ripUnitId='none'; bitmapId=2, True)",
      "BitmapDeleted(3, r2)",
      "BitmapsDeleted(BitmapIdData; ripUnitId=r1; bitmapId=1|BitmapIdData; ripUnitId='none'; bitmapId=2)",
      "CloseRemoteBitmap(4, r1)",
      "ReleaseRemoteBitmap(5, r1)",
      "UnregisterClient()" }, manager.Calls );
  }

  [Fact]
  public void SessionRequestsComeBackWithTheManagersAnswers()
  {
    BitmapInfo info = sessionProxy.AttachToRemoteBitmap( 7, "rip" );
    // (7, "rip") must come back as width 7 and height 3.
    Assert.Equal( ( 7, 3 ), ( info.Width, info.Height ) );
    Assert.Equal( "r1/8/Write", sessionProxy.OpenRemoteBitmap( 8, "r1", OpenMode.Write ).Path );
    Assert.Equal( "/files/r1", sessionProxy.GetRemoteFilePath( "r1" ) );
  }

  [Fact]
  public void ClientHandedAcrossIsOneStubAndOneProxyAndComesBackAsItself()
  {
    IBamiClient first = ClientProxy();
    IBamiClient second = ClientProxy();
    // Both handovers of the same client must give one proxy object.
    Assert.Same( first, second );
    Assert.NotNull( ripEnd.GetStub( ( (IProxy)first ).StubId ) );
    // Handing the proxy back must give the original Recorder on the RIP end, not a proxy of a
    // proxy.
    Assert.Same( rip, HandOver( first, bamiEnd, ripEnd, brokers ) );
  }

  [Fact]
  public void ClientCallbacksReachTheRip()
  {
    IBamiClient client = ClientProxy();
    client.SetBitmapPersistency( 1, "r1" );
    client.ClearBitmapPersistency( 2, "r1" );
    client.SetBitmapsPersistency( ids );
    // An empty list logs "ClearBitmapsPersistency()", because joining no entries gives an empty
    // string.
    client.ClearBitmapsPersistency( new List<BitmapIdData>() );
    client.CloseBitmap( 3, "r2" );
    client.ReleaseBitmap( 4, "r2" );
    client.BitmapDeleted( 9, 5 );
    client.EnableCloseOnCrash( true );
    client.FlushIPC();
    Assert.Equal( new[] {
      "SetBitmapPersistency(1, r1)",
      "ClearBitmapPersistency(2, r1)",
      "SetBitmapsPersistency(BitmapIdData; ripUnitId=r1; bitmapId=1|BitmapIdData; ripUnitId='none'; bitmapId=2)",
      "ClearBitmapsPersistency()",
      "CloseBitmap(3, r2)",
      "ReleaseBitmap(4, r2)",
      "BitmapDeleted(9, 5)",
      "EnableCloseOnCrash(True)",
      "FlushIPC()" }, rip.Calls );
  }

  [Fact]
  public void ClientRequestsComeBackWithTheRipsAnswers()
  {
    IBamiClient client = ClientProxy();
    BitmapInfo info = client.AttachBitmap( 6, "ab" );
    // (6, "ab") gives width 6 and height 2.
    Assert.Equal( ( 6, 2 ), ( info.Width, info.Height ) );
    Assert.Equal( "r1/8/Read", client.OpenBitmap( 8, "r1", OpenMode.Read ).Path );
  }

  [Fact]
  public void ReleasingSendsTheWholeCountAndDropsTheStubWhenNoReferenceIsLeft()
  {
    // Handed across twice: the proxy counts two references and releases both at once.
    IBamiClient client = ClientProxy();
    // The second handover returns the same proxy, now counting two.
    int clientStubId = ( (IProxy)ClientProxy() ).StubId;
    ( (IProxy)client ).ReleaseReferences();
    // The single release sends both references, so the stub must be gone.
    Assert.Null( ripEnd.GetStub( clientStubId ) );

    // The stub holds one reference more than the proxy: it stays until that one is released too.
    MakeSessionStub();
    ( (IProxy)sessionProxy ).ReleaseReferences();
    // MakeSessionStub added a reference the proxy never counted, so the stub must still be
    // registered.
    Assert.Same( sessionStub, bamiEnd.GetStub( sessionStub.Id ) );
    IBamiSession again = SessionProxy( ripEnd, sessionStub.Id );
    // The released proxy was removed from its table, so asking again builds a new proxy.
    Assert.NotSame( sessionProxy, again );
    ( (IProxy)again ).ReleaseReferences();
    Assert.Null( bamiEnd.GetStub( sessionStub.Id ) );

    // Without a connection the proxy is only removed.
    var lost = new ConnectionHandler( false );
    // Stub id 5 is never sent anywhere; the end has no partner.
    IBamiSession orphan = SessionProxy( lost, 5 );
    ( (IProxy)orphan ).ReleaseReferences();
    Assert.NotSame( orphan, SessionProxy( lost, 5 ) );
  }

  [Fact]
  public void BitmapIdDataComparesBothFieldsAndCopies()
  {
    var a = new BitmapIdData() { RipUnitId = "r1", BitmapId = 1 };
    // The copy constructor must give a separate object that compares equal.
    var copy = new BitmapIdData( a );
    Assert.NotSame( a, copy );
    Assert.True( a == copy && a.Equals( copy ) );
    Assert.Equal( a.GetHashCode(), copy.GetHashCode() );
    Assert.True( a != new BitmapIdData() { RipUnitId = "r1", BitmapId = 2 } );
    Assert.True( a != new BitmapIdData() { RipUnitId = "r2", BitmapId = 1 } );
    // Comparing with null or with an object of another type must give false.
    Assert.False( a == null || a.Equals( "r1" ) );

    var none = new BitmapIdData() { RipUnitId = null, BitmapId = 1 };
    Assert.True( none == new BitmapIdData( none ) );
    // With a null RipUnitId the hash must equal the hash of BitmapId alone.
    Assert.Equal( 1.GetHashCode(), none.GetHashCode() );
    // A RipUnitId left at its default must differ from an explicit null.
    Assert.True( none != new BitmapIdData() { BitmapId = 1 } );

    Assert.Equal( "BitmapIdData; ripUnitId=r1; bitmapId=1", a.ToString() );
    Assert.Equal( "BitmapIdData; ripUnitId='none'; bitmapId=1", none.ToString() );
  }

  [Fact]
  public void BitmapListsComeBackAsTheyWentAndBadCountsAreRefused()
  {
    // Both an empty list and one with a null unit id must decode equal to what was encoded.
    foreach( List<BitmapIdData> list in new[] { new List<BitmapIdData>(), ids } )
    {
      ByteStream msg = ripEnd.Allocate( BitmapListMarshaller.SizeOf( list ) );
      BitmapListMarshaller.Encode( msg.Writer, list, ripEnd, brokers );
      msg.Reader.BaseStream.Position = 0;
      Assert.Equal( list, BitmapListMarshaller.Decode( msg.Reader, ripEnd, brokers ) );
    }
    // The count is followed by four zero bytes: -1 and 5 must both raise InvalidDataException.
    foreach( int count in new[] { -1, 5 } )
    {
      ByteStream msg = ripEnd.Allocate( 8 );
      msg.Writer.Write( count );
      msg.Reader.BaseStream.Position = 0;
      Assert.Throws<InvalidDataException>( () => BitmapListMarshaller.Decode( msg.Reader, ripEnd, brokers ) );
    }
  }

  [Fact]
  public void UnknownMethodIsFatalAndALostReplyTripsTheAssert()
  {
    // 9 bytes hold the 4-byte stub id, one zero byte and the 4-byte method number.
    ByteStream msg = ripEnd.Allocate( 9 );
    msg.Writer.Write( sessionStub.Id );
    msg.Writer.Write( (byte)0 );
    msg.Writer.Write( 999 );
    // Method 999 reaches the stub during Send, and the Fatal it raises comes back out of Send.
    Assert.StartsWith( "Fatal: Unsupported method: 999", Assert.Throws<InvalidOperationException>( () => ripEnd.Send( msg, true ) ).Message );

    IBamiSession orphan = SessionProxy( new ConnectionHandler( false ), 5 );
    // On an end with no partner, a report returns without complaint.
    orphan.BitmapCreated( 1, "r1" );
    // A request with no reply must fail, and the message must name the call.
    Assert.Contains( "'BamiSession.GetRemoteFilePath'", Assert.Throws<InvalidOperationException>( () => orphan.GetRemoteFilePath( "r1" ) ).Message );
  }
}
