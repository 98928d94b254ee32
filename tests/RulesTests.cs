using System.Collections;
using UniversalActivator.J2534;
using UniversalActivator.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalActivator.Tests
{
    public class RulesTests
    {
        [Fact]
        public void InterestMaskPutsBitIAt2PowerI()
        {
            // As sendToServer builds it: a passenger brand below bit 18 and a truck brand above 31.
            var ba = new BitArray(64, false);
            ba[3] = true;
            ba[45] = true;

            Assert.Equal((1L << 3) + (1L << 45), BitArrayUtils.GetValueFromBitArrayInt64(ba, false, true));
        }

        [Fact]
        public void DTSpecFindsListedProductsOnly()
        {
            Assert.Equal(0x0102, DTSpec.GetElroLioVendorIDByProductName("Pass-Thru Pro").UpdateCode);
            Assert.Null(DTSpec.GetElroLioVendorIDByProductName("Unknown Device"));
        }
    }
}
