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
public interface IBamiSession {

    /// <summary>
    /// Releases all C++ references to this object.
    /// </summary>
    void ReleaseReferences();
    
    /// <summary>
    /// Increments the reference counter.
    /// @remarks This method is used to create new client instances for this object.
    /// </summary>
    void IncreaseReferenceCount();
    
    /// <summary>
    /// Called when the client calls CloseChannel.
    /// </summary>
    void UnregisterClient();
    
    /// <summary>
    /// Called when a bitmap is created using IBami::CreateRemoteBitmap.
    ///
    /// BMMI will linked this bitmap as a client to the remote bitmap.
    /// If the other process crashed and the bitmap already exist in BMMI, it will be recovered.
    /// </summary>
    ///
    /// <p>BamiSession.BitmapCreated for more details.
    void BitmapCreated(int bitmapId, string ripUnitId);
    
    /// <summary>
    /// Informs the client that the bitmaps are recovered when the RIP crashed.
    /// </summary>
    ///
    /// If allBitmapsRecovered is true, then all bitmaps are recovered.
    ///
    /// Otherwise only the IBamiSession.BitmapsDeleted method must be called to remove deleted bitmaps.
    void BitmapsRecovered(System.Collections.Generic.List<BitmapIdData> ids, Boolean allBitmapsRecovered);
    
    /// <summary>
    /// Unsubscribe the clients from the BMMI bitmap when deleted.
    /// </summary>
    void BitmapDeleted(int bitmapId, string ripUnitId);
    
    /// <summary>
    /// Unsubscribe the clients from multiple BMMI bitmaps.
    /// </summary>
    void BitmapsDeleted(System.Collections.Generic.List<BitmapIdData> ids);
    
    /// <summary>
    /// Called when the client wants to get a remote bitmap.
    /// </summary>
    Ixvera.IFace.Bmmi.BitmapInfo AttachToRemoteBitmap(int bitmapId, string ripUnitId);
    
    /// <summary>
    /// Called when the client wants to open the bitmap.
    /// </summary>
    Ixvera.IFace.Bmmi.FileInfo OpenRemoteBitmap(int bitmapId, string ripUnitId, Ixvera.IFace.Bmmi.OpenMode openMode);
    
    /// <summary>
    /// Closes the remote bitmap file when the client is done with opening the bitmap file.
    /// </summary>
    void CloseRemoteBitmap(int bitmapId, string ripUnitId);
    
    /// <summary>
    /// Releases the remote bitmap.
    /// </summary>
    void ReleaseRemoteBitmap(int bitmapId, string ripUnitId);
    
    /// <summary>
    /// Returns the path to the file part associated to a rip unit id.
    /// remarks Used by the client part to create their own bitmap part buffer instance.
    /// </summary>
    System.String GetRemoteFilePath(string ripUnitId);
}

/// This interface is used to inform the client that something desired by him/her has happened.
public partial interface IBamiClient {
    /// <summary>
    /// Releases all C++ references to this object.
    /// </summary>
    void ReleaseReferences();
    
    /// <summary>
    /// Increments the reference counter.
    /// @remarks This method is used to create new client instances for this object.
    /// </summary>
    void IncreaseReferenceCount();
    
    /// <summary>
    /// Informs the client that a bitmap was deleted.
    /// </summary>
    void BitmapDeleted(int ripId, int bitmapId);
    
    /// <summary>
    /// Gives the client access to the close option when the remote bami manager crashed.
    /// </summary>
    void EnableCloseOnCrash(bool enableCloseOnCrash);
    
    /// <summary>
    /// Flushes the IPC queue.
    /// </summary>
    void FlushIPC();
}

}

namespace Ixvera.IFace.Bami {
/// Dependencies to other interface libraries
public interface IInterfaceBrokers : Ixvera.IFace.Bmmi.IInterfaceBrokers {
    /// <summary>
    /// Broker for this library's own proxies and stubs; the Bmmi brokers come from the base
    /// interface.
    /// </summary>
    IBamiBroker Bami { get; }
}

/// Creates the proxies and stubs of this interface library
public interface IBamiBroker {
    IStub MakeBamiClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBamiClient instance);
    IProxy MakeBamiClientProxy(int stubId, ConnectionHandler ch, IInterfaceBrokers brokers);
    IBamiClient GetBamiClientInstance(IStub stub);
    IStub MakeBamiSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBamiSession instance);
    IProxy MakeBamiSessionProxy(int stubId, ConnectionHandler ch, IInterfaceBrokers brokers);
}
}
