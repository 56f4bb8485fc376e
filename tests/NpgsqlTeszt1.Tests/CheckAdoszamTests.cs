/*
 * Tests CheckAdoszam's return codes: 0 for a valid number with or without dashes, and a distinct
 * negative code for a short number, a non-digit, a bad second part, a bad third part, and an
 * eighth digit changed from 6 to 7.
 */
using Xunit;

namespace NpgsqlTeszt1.Tests
{
    public class CheckAdoszamTests
    {
        [Fact]
        public void ReturnsZeroForAValidNumberAndItsOwnCodeForEachFault()
        {
            var form = new FormMain();

            Assert.Equal(0, form.CheckAdoszam("12345676-2-43"));
            Assert.Equal(0, form.CheckAdoszam("12345676243"));
            Assert.Equal(0, form.CheckAdoszam("12345676-2-41"));
            Assert.Equal(-1, form.CheckAdoszam("1234567-2-43"));
            Assert.Equal(-2, form.CheckAdoszam("1234567X-2-43"));
            Assert.Equal(-3, form.CheckAdoszam("12345676-4-43"));
            Assert.Equal(-4, form.CheckAdoszam("12345676-2-21"));
            Assert.Equal(-5, form.CheckAdoszam("12345677-2-43"));
        }
    }
}
