// Stand-in for the Bmmi interface library (Ixvera.IFace.Bmmi): the types and marshallers the BAMI
// library carries, with plain fields so that a reply carries data.
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Bmmi
{
  public interface IInterfaceBrokers
  {}

  public enum OpenMode
  {
    Read,
    Write
  }

  public class BitmapInfo
  {
    public int Width { get; set; }
    public int Height { get; set; }
  }

  public class FileInfo
  {
    public string Path { get; set; }
  }

  public static class OpenModeMarshaller
  {
    public static int SizeOf( OpenMode value )
    {
      return 4;
    }
    public static void Encode( BinaryWriter toSend, OpenMode value, ConnectionHandler ch )
    {
      toSend.Write( (int)value );
    }
    public static OpenMode Decode( BinaryReader data, ConnectionHandler ch )
    {
      return (OpenMode)data.ReadInt32();
    }
  }

  public static class BitmapInfoMarshaller
  {
    public static int SizeOf( BitmapInfo value )
    {
      return 8;
    }
    public static void Encode( BinaryWriter toSend, BitmapInfo value, ConnectionHandler ch, IInterfaceBrokers brokers )
    {
      toSend.Write( value.Width );
      toSend.Write( value.Height );
    }
    public static BitmapInfo Decode( BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers )
    {
      return new BitmapInfo() { Width = data.ReadInt32(), Height = data.ReadInt32() };
    }
  }

  public static class FileInfoMarshaller
  {
    public static int SizeOf( FileInfo value )
    {
      return StringMarshaller.SizeOf( value.Path );
    }
    public static void Encode( BinaryWriter toSend, FileInfo value, ConnectionHandler ch, IInterfaceBrokers brokers )
    {
      StringMarshaller.Encode( toSend, value.Path, ch );
    }
    public static FileInfo Decode( BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers )
    {
      return new FileInfo() { Path = StringMarshaller.Decode( data, ch ) };
    }
  }
}
