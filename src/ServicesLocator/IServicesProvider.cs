namespace Lordenex.Toolkit.ServicesLocator
{
    /// <summary>
    /// Marks a service that can be registered in the services locator.
    /// </summary>
    public interface IServicesProvider
    {
    }
}
