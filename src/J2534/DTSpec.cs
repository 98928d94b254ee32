using System.Collections.Generic;
using UniversalActivator.PropertyObjects;

namespace UniversalActivator.J2534
{
    /// <summary>
    /// The products that the external activation scheme serves, by the Name their driver
    /// registers, with the device type that the activation server is sent for each.
    /// </summary>
    public static class DTSpec
    {
        private static readonly Dictionary<string, VendorProduct> Products = new Dictionary<string, VendorProduct>
        {
            { "Pass-Thru Mini", new VendorProduct { UpdateCode = 0x0101 } },
            { "Pass-Thru Pro", new VendorProduct { UpdateCode = 0x0102 } },
            { "Pass-Thru Heavy Duty", new VendorProduct { UpdateCode = 0x0201 } }
        };

        /// <summary>
        /// Returns the product that the driver name stands for, or null for a name not listed.
        /// </summary>
        public static VendorProduct GetElroLioVendorIDByProductName(string productName)
        {
            VendorProduct product;
            return productName != null && Products.TryGetValue(productName, out product) ? product : null;
        }
    }
}
