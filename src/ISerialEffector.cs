/// <summary>
/// An effector living on a driver's bus, made from its hardware configuration.
/// </summary>
public interface ISerialEffector
{
}
