/*
 * Turns an IBamiClient into the one Int32 id sent in a message, and back. Off the server side the
 * object is registered as a stub and that stub's id is written; on the server side the value must
 * be a proxy, and its StubId is written. Decode maps the id back: to a proxy on the server, and to
 * the stub's instance elsewhere.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Bmmi;

namespace Ixvera.IFace.Bami {
public static class BamiClientMarshaller {
    /// <summary>
    /// Fixed at 4 for the single id that Encode writes.
    /// </summary>
    public static int SizeOf(IBamiClient value) {
        return 4;
    }

    public static void Encode(BinaryWriter toSend, IBamiClient bamiClient, ConnectionHandler ch, IInterfaceBrokers brokers) {
        if (ch.IsServer) {
            IProxy proxy = bamiClient as IProxy;
            toSend.Write(proxy.StubId);
        }
        else {
            var stub = ch.GetOrCreateStub(bamiClient, typeof(IBamiClient), (key, id, handler) => brokers.Bami.MakeBamiClientStub(key, id, handler, brokers, bamiClient));
            toSend.Write(stub.Id);
        }
    }

    public static IBamiClient Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
        IBamiClient value = null;
        int valueId = data.ReadInt32();
        if (ch.IsServer) {
            value = ch.GetOrCreateProxy(valueId, (stubId, handler) => brokers.Bami.MakeBamiClientProxy(stubId, handler, brokers)) as IBamiClient;
        }
        else {
            IStub stub = ch.GetStub(valueId);
            value = brokers.Bami.GetBamiClientInstance(stub);
        }

        return value;
    }
}
}
