/*
 * Declares the bitmap persistency, attach, open, close and release calls that BamiClientProxy
 * forwards and BamiClientStub dispatches to an instance.
 */
using System.Collections.Generic;
namespace Ixvera.IFace.Bami
{
  public partial interface IBamiClient
  {
    void SetBitmapPersistency( int bitmapId, string ripUnitId );
    void SetBitmapsPersistency( List<BitmapIdData> ids );
    void ClearBitmapPersistency( int bitmapId, string ripUnitId );
    void ClearBitmapsPersistency( List<BitmapIdData> ids );
    Bmmi.BitmapInfo AttachBitmap( int bitmapId, string ripUnitId );
    Bmmi.FileInfo OpenBitmap( int bitmapId, string ripUnitId, Bmmi.OpenMode openMode );
    void CloseBitmap( int bitmapId, string ripUnitId );
    void ReleaseBitmap( int bitmapId, string ripUnitId );
  }
}
