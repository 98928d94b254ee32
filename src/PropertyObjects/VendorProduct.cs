namespace UniversalActivator.PropertyObjects
{
    /// <summary>
    /// One product of DTSpec's table; UpdateCode is the device type that the server is sent.
    /// </summary>
    public class VendorProduct
    {
        public int UpdateCode { get; set; }
    }
}
