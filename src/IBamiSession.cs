using System.Collections.Generic;
namespace Ixvera.IFace.Bami
{
  public interface IBamiSession
  {
    void UnregisterClient();
    void BitmapCreated( int bitmapId, string ripUnitId );
    /// <summary>
    /// allBitmapsRecovered is passed along with the list of recovered ids.
    /// </summary>
    void BitmapsRecovered( List<BitmapIdData> ids, bool allBitmapsRecovered );
    void BitmapDeleted( int bitmapId, string ripUnitId );
    void BitmapsDeleted( List<BitmapIdData> ids );
    Bmmi.BitmapInfo AttachToRemoteBitmap( int bitmapId, string ripUnitId );
    Bmmi.FileInfo OpenRemoteBitmap( int bitmapId, string ripUnitId, Bmmi.OpenMode openMode );
    void CloseRemoteBitmap( int bitmapId, string ripUnitId );
    void ReleaseRemoteBitmap( int bitmapId, string ripUnitId );
    string GetRemoteFilePath( string ripUnitId );
  }
}
