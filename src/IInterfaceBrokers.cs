namespace Ixvera.IFace.Bami
{
/// <summary>
/// Adds the Bami broker to the brokers inherited from Bmmi.
/// </summary>
public interface IInterfaceBrokers : Bmmi.IInterfaceBrokers
{
  InterfaceBroker Bami { get; }
}
}
