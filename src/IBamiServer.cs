/*
 * RegisterClient takes a rip unit id and a client, and returns an IBamiSession.
 */
namespace Ixvera.IFace.Bami
{
  public interface IBamiServer
  {
    IBamiSession RegisterClient( string ripUnitId, IBamiClient client );
  }
}
