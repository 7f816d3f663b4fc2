/*
 * Holds a rip unit id and bitmap id pair that compares, hashes and prints by value. It is
 * marshalled as the string followed by the int. Lists of these pairs are what the plural
 * persistency calls carry.
 */
using System.IO;
using System.Text;
using Ixvera.Proglibs.Ipc2;


namespace Ixvera.IFace.Bami
{
public class BitmapIdData
{
  public BitmapIdData()
  {}
  /// <summary>
  /// Copies both fields; orig must not be null.
  /// </summary>
  public BitmapIdData( BitmapIdData orig )
  {
    RipUnitId = orig.RipUnitId;
    BitmapId = orig.BitmapId;
  }
  /// <summary>
  /// Defaults to empty but may be set to null, which hashing, equality and ToString all allow for.
  /// </summary>
  public string RipUnitId { get; set; } = "";
  public int BitmapId { get; set; }

  
  public override int GetHashCode()
  {
    // XORs both field hashes so that equal values get equal hashes; a null id contributes nothing.
    int hash = 0;
    if( RipUnitId != null )
    {
      hash ^= RipUnitId.GetHashCode();
    }
    hash ^= BitmapId.GetHashCode();
    return hash;
  }
  
  public override bool Equals( object obj )
  {
    // Delegates to the == operator so that both comparisons always agree.
    return obj is BitmapIdData && this == (BitmapIdData)obj;
  }
  
  public static bool operator == ( BitmapIdData lhs, BitmapIdData rhs )
  {
    if( ReferenceEquals( lhs, rhs ))
    {
      return true;
    }
    if( lhs is null || rhs is null )
    {
      return false;
    }
    return lhs.RipUnitId == rhs.RipUnitId &&
      lhs.BitmapId == rhs.BitmapId;
  }
  public static bool operator != ( BitmapIdData lhs, BitmapIdData rhs )
  {
    return !( lhs == rhs );
  }
  public override string ToString()
  {
    StringBuilder strbuf = new StringBuilder();
    strbuf.Append( "BitmapIdData" );
    if( RipUnitId != null )
    {
      strbuf.Append( "; ripUnitId=" );
      strbuf.Append( RipUnitId );
    }
    else
    {
      strbuf.Append( "; ripUnitId='none'" );
    }
    strbuf.Append( "; bitmapId=" );
    strbuf.Append( BitmapId.ToString() );
    return strbuf.ToString();
  }
}

public static class BitmapIdDataMarshaller
{
  /// <summary>
  /// value must not be null. The size is the encoded string plus the encoded int.
  /// </summary>
  public static int SizeOf( BitmapIdData value )
  {
    int size = 0;
    size += StringMarshaller.SizeOf( value.RipUnitId );
    size += IntMarshaller.SizeOf( value.BitmapId );
    return size;
  }

  public static void Encode( BinaryWriter toSend, BitmapIdData item, ConnectionHandler ch, IInterfaceBrokers brokers )
  {
    StringMarshaller.Encode( toSend, item.RipUnitId, ch );
    IntMarshaller.Encode( toSend, item.BitmapId, ch );
  }
  
  /// <summary>
  /// Reads the string and then the int, mirroring Encode. The brokers argument is not used here or
  /// in Encode.
  /// </summary>
  public static BitmapIdData Decode( BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers )
  {
    return new BitmapIdData()
    {
      RipUnitId = StringMarshaller.Decode( data, ch ),
      BitmapId = IntMarshaller.Decode( data, ch )
    };
  }
}
}
