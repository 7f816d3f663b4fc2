/*
 * Implements the BAMI broker. Each Make method wraps its arguments in a new stub or proxy for the
 * session or client interface, and GetBamiClientInstance returns the local object behind a client
 * stub. ConnectionHandler's GetOrCreate calls run these factories through lambdas.
 */
using Ixvera.Proglibs.Ipc2;


namespace Ixvera.IFace.Bami
{
/// <summary>
/// Creates this library's proxies and stubs for the connection they are made on.
/// </summary>
public class InterfaceBroker : IBamiBroker
{
  public IStub MakeBamiClientStub( object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBamiClient instance )
  {
    return new BamiClientStub( key, id, ch, brokers, instance );
  }
  public IProxy MakeBamiClientProxy( int stubId, ConnectionHandler ch, IInterfaceBrokers brokers )
  {
    return new BamiClientProxy( stubId, ch, brokers );
  }
  public IBamiClient GetBamiClientInstance( IStub stub )
  {
    // The cast throws InvalidCastException for any stub that is not a BamiClientStub, a session
    // stub included.
    return ( (BamiClientStub)stub ).Instance;
  }
  public IStub MakeBamiSessionStub( object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBamiSession instance )
  {
    return new BamiSessionStub( key, id, ch, brokers, instance );
  }
  public IProxy MakeBamiSessionProxy( int stubId, ConnectionHandler ch, IInterfaceBrokers brokers )
  {
    return new BamiSessionProxy( stubId, ch, brokers );
  }
}
}
