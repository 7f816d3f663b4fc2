// Joins a BAMI end and a RIP end in one process, sends every session call from the RIP to the
// manager and every client callback back, and prints what arrives and what is answered.
using System;
using System.Collections.Generic;
using Ixvera.IFace.Bami;
using Ixvera.IFace.Bmmi;
using Ixvera.Proglibs.Ipc2;

/// <summary>
/// Holds the one InterfaceBroker that every stub and proxy factory below receives; both ends share
/// this instance.
/// </summary>
class Brokers : Ixvera.IFace.Bami.IInterfaceBrokers
{
  public IBamiBroker Bami { get; } = new InterfaceBroker();
}

/// <summary>
/// Plays the manager: each session call prints a "BAMI got" line, and the requests answer fixed
/// values (640x480, paths under /bitmaps/), so the RIP side's printed answers show that a reply
/// came back.
/// </summary>
class ManagerSession : IBamiSession
{
  public void ReleaseReferences() { Program.Print( "BAMI", "ReleaseReferences" ); }
  public void IncreaseReferenceCount() { Program.Print( "BAMI", "IncreaseReferenceCount" ); }
  public void UnregisterClient() { Program.Print( "BAMI", "UnregisterClient" ); }
  public void BitmapCreated( int bitmapId, string ripUnitId ) { Program.Print( "BAMI", "BitmapCreated", bitmapId, ripUnitId ); }
  public void BitmapsRecovered( List<BitmapIdData> ids, bool allBitmapsRecovered ) { Program.Print( "BAMI", "BitmapsRecovered", string.Join( ", ", ids ), allBitmapsRecovered ); }
  public void BitmapDeleted( int bitmapId, string ripUnitId ) { Program.Print( "BAMI", "BitmapDeleted", bitmapId, ripUnitId ); }
  public void BitmapsDeleted( List<BitmapIdData> ids ) { Program.Print( "BAMI", "BitmapsDeleted", string.Join( ", ", ids ) ); }
  public BitmapInfo AttachToRemoteBitmap( int bitmapId, string ripUnitId )
  {
    Program.Print( "BAMI", "AttachToRemoteBitmap", bitmapId, ripUnitId );
    return new BitmapInfo() { Width = 640, Height = 480 };
  }
  public FileInfo OpenRemoteBitmap( int bitmapId, string ripUnitId, OpenMode openMode )
  {
    Program.Print( "BAMI", "OpenRemoteBitmap", bitmapId, ripUnitId, openMode );
    return new FileInfo() { Path = "/bitmaps/" + ripUnitId + "/" + bitmapId };
  }
  public void CloseRemoteBitmap( int bitmapId, string ripUnitId ) { Program.Print( "BAMI", "CloseRemoteBitmap", bitmapId, ripUnitId ); }
  public void ReleaseRemoteBitmap( int bitmapId, string ripUnitId ) { Program.Print( "BAMI", "ReleaseRemoteBitmap", bitmapId, ripUnitId ); }
  public string GetRemoteFilePath( string ripUnitId )
  {
    Program.Print( "BAMI", "GetRemoteFilePath", ripUnitId );
    return "/bitmaps/" + ripUnitId;
  }
}

/// <summary>
/// Plays the RIP: it prints "RIP got" lines and answers with values unlike the manager's (320x200,
/// paths under /rip/), so the output shows which way each reply travelled.
/// </summary>
class RipClient : IBamiClient
{
  public void ReleaseReferences() { Program.Print( "RIP", "ReleaseReferences" ); }
  public void IncreaseReferenceCount() { Program.Print( "RIP", "IncreaseReferenceCount" ); }
  public void BitmapDeleted( int ripId, int bitmapId ) { Program.Print( "RIP", "BitmapDeleted", ripId, bitmapId ); }
  public void EnableCloseOnCrash( bool enableCloseOnCrash ) { Program.Print( "RIP", "EnableCloseOnCrash", enableCloseOnCrash ); }
  public void FlushIPC() { Program.Print( "RIP", "FlushIPC" ); }
  public void SetBitmapPersistency( int bitmapId, string ripUnitId ) { Program.Print( "RIP", "SetBitmapPersistency", bitmapId, ripUnitId ); }
  public void SetBitmapsPersistency( List<BitmapIdData> ids ) { Program.Print( "RIP", "SetBitmapsPersistency", string.Join( ", ", ids ) ); }
  public void ClearBitmapPersistency( int bitmapId, string ripUnitId ) { Program.Print( "RIP", "ClearBitmapPersistency", bitmapId, ripUnitId ); }
  public void ClearBitmapsPersistency( List<BitmapIdData> ids ) { Program.Print( "RIP", "ClearBitmapsPersistency", string.Join( ", ", ids ) ); }
  public BitmapInfo AttachBitmap( int bitmapId, string ripUnitId )
  {
    Program.Print( "RIP", "AttachBitmap", bitmapId, ripUnitId );
    return new BitmapInfo() { Width = 320, Height = 200 };
  }
  public FileInfo OpenBitmap( int bitmapId, string ripUnitId, OpenMode openMode )
  {
    Program.Print( "RIP", "OpenBitmap", bitmapId, ripUnitId, openMode );
    return new FileInfo() { Path = "/rip/" + ripUnitId + "/" + bitmapId };
  }
  public void CloseBitmap( int bitmapId, string ripUnitId ) { Program.Print( "RIP", "CloseBitmap", bitmapId, ripUnitId ); }
  public void ReleaseBitmap( int bitmapId, string ripUnitId ) { Program.Print( "RIP", "ReleaseBitmap", bitmapId, ripUnitId ); }
}

static class Program
{
  /// <summary>
  /// Print("BAMI", "BitmapCreated", 1, "rip1") writes "BAMI got BitmapCreated(1, rip1)". Callers
  /// join lists beforehand, so each entry appears through BitmapIdData's own ToString.
  /// </summary>
  public static void Print( string side, string call, params object[] args )
  {
    Console.WriteLine( side + " got " + call + "(" + string.Join( ", ", args ) + ")" );
  }

  static void Main()
  {
    // The BAMI end is the server. Connect links both ends to each other, so it must come before
    // any proxy call, because calls travel between the linked ends.
    var bamiEnd = new ConnectionHandler( true );
    var ripEnd = new ConnectionHandler( false );
    ripEnd.Connect( bamiEnd );
    var brokers = new Brokers();

    // The manager's session becomes a stub on the BAMI end; its id gives the RIP end a proxy.
    var session = new ManagerSession();
    // The lambda runs only when no stub for this session object and type exists yet. It receives
    // the new stub id and the BAMI end, and builds the session stub through the broker.
    IStub sessionStub = bamiEnd.GetOrCreateStub( session, typeof( IBamiSession ), ( key, id, ch ) => brokers.Bami.MakeBamiSessionStub( key, id, ch, brokers, session ) );
    // The proxy lives on the RIP end and addresses the stub by its id, so a call on it is encoded
    // there and run on the ManagerSession. The cast is needed because GetOrCreateProxy returns
    // IProxy.
    var sessionProxy = (IBamiSession)ripEnd.GetOrCreateProxy( sessionStub.Id, ( stubId, ch ) => brokers.Bami.MakeBamiSessionProxy( stubId, ch, brokers ) );

    // The RIP's client is handed across as its stub id and becomes a proxy on the BAMI end.
    var client = new RipClient();
    // The buffer is sized exactly by SizeOf: a MemoryStream over a fixed byte array cannot grow,
    // so a longer encoding would throw.
    ByteStream handOver = ripEnd.Allocate( BamiClientMarshaller.SizeOf( client ) );
    // Encoding on the RIP end registers the client there as a stub, as the tests check, and writes
    // what the BAMI end needs to reach it.
    BamiClientMarshaller.Encode( handOver.Writer, client, ripEnd, brokers );
    // Writer and Reader share one stream, so it is rewound to read from the first byte.
    handOver.Reader.BaseStream.Position = 0;
    // Decoding on the BAMI end gives a proxy there whose calls travel back to the RipClient.
    IBamiClient clientProxy = BamiClientMarshaller.Decode( handOver.Reader, bamiEnd, brokers );

    var ids = new List<BitmapIdData>() { new BitmapIdData() { RipUnitId = "rip1", BitmapId = 1 }, new BitmapIdData() { RipUnitId = "rip1", BitmapId = 2 } };
    sessionProxy.BitmapCreated( 1, "rip1" );
    sessionProxy.BitmapsRecovered( ids, true );
    sessionProxy.BitmapDeleted( 1, "rip1" );
    sessionProxy.BitmapsDeleted( ids );
    // Unlike the reports above, this request comes back with an encoded reply, printed as the
    // manager's 640x480.
    BitmapInfo info = sessionProxy.AttachToRemoteBitmap( 2, "rip1" );
    Console.WriteLine( "RIP was answered " + info.Width + "x" + info.Height );
    Console.WriteLine( "RIP was answered " + sessionProxy.OpenRemoteBitmap( 2, "rip1", OpenMode.Read ).Path );
    sessionProxy.CloseRemoteBitmap( 2, "rip1" );
    sessionProxy.ReleaseRemoteBitmap( 2, "rip1" );
    Console.WriteLine( "RIP was answered " + sessionProxy.GetRemoteFilePath( "rip1" ) );

    // From here calls run the other way: the proxy on the BAMI end sends to the client stub on the
    // RIP end, and RipClient prints each call.
    clientProxy.SetBitmapPersistency( 2, "rip1" );
    clientProxy.SetBitmapsPersistency( ids );
    clientProxy.ClearBitmapPersistency( 2, "rip1" );
    clientProxy.ClearBitmapsPersistency( ids );
    info = clientProxy.AttachBitmap( 2, "rip1" );
    Console.WriteLine( "BAMI was answered " + info.Width + "x" + info.Height );
    Console.WriteLine( "BAMI was answered " + clientProxy.OpenBitmap( 2, "rip1", OpenMode.Write ).Path );
    clientProxy.CloseBitmap( 2, "rip1" );
    clientProxy.ReleaseBitmap( 2, "rip1" );
    clientProxy.BitmapDeleted( 7, 2 );
    clientProxy.EnableCloseOnCrash( true );
    clientProxy.FlushIPC();

    // A second handle on the session: the stub and the proxy each count one more reference.
    sessionStub.IncreaseReferenceCount();
    sessionProxy.IncreaseReferenceCount();
    sessionProxy.ReleaseReferences();
    clientProxy.ReleaseReferences();
    // Each part prints True while a stub with that id is still registered on its end.
    Console.WriteLine( "stubs left after release: " + ( bamiEnd.GetStub( sessionStub.Id ) != null ) + ", " + ( ripEnd.GetStub( ( (IProxy)clientProxy ).StubId ) != null ) );
  }
}
