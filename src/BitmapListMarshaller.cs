/*
 * Writes a bitmap list as an int count followed by each entry, and reads it back after checking
 * that count.
 */
using System.Collections.Generic;
using System.IO;
using Ixvera.Proglibs.Ipc2;


namespace Ixvera.IFace.Bami
{
public static class BitmapListMarshaller 
{
  public static int SizeOf( List<BitmapIdData> value )
  {
    // The count prefix is a plain int written directly by the BinaryWriter.
    int size = sizeof( int );
    foreach( BitmapIdData item in value )
    {
      size += BitmapIdDataMarshaller.SizeOf( item );
    }
    return size;
  }

  public static void Encode( BinaryWriter toSend, List<BitmapIdData> bitmapList, ConnectionHandler ch, IInterfaceBrokers brokers )
  {
    // The count and the items written are both taken from this one copy.
    List<BitmapIdData> list = new List<BitmapIdData>( bitmapList );
    int count = list.Count;
    toSend.Write( count );
    foreach( BitmapIdData item in list )
    {
      BitmapIdDataMarshaller.Encode( toSend, item, ch, brokers );
    }
  }
  
  public static List<BitmapIdData> Decode( BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers )
  {
    int count = data.ReadInt32();
    Stream stream = data.BaseStream;
    // Rejects a negative count, and on a seekable stream any count larger than the bytes left. For
    // example, 1000 with 20 bytes remaining throws.
    if( count < 0 || ( stream.CanSeek && count > stream.Length - stream.Position ) )
    {
      throw new InvalidDataException( "Invalid bitmap list count: " + count );
    }
    // Capacity is preset only when the count has been checked against the stream length.
    List<BitmapIdData> bitmapList = stream.CanSeek ? new List<BitmapIdData>( count ) : new List<BitmapIdData>();
    for( int i = 0; i < count; ++i )
    {
      bitmapList.Add( BitmapIdDataMarshaller.Decode( data, ch, brokers ) );
    }
    return bitmapList;
  }
}
}
