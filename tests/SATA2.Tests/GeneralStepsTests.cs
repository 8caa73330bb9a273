using Agilent.Velmevio.Apps.SATA2;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	public class GeneralStepsTests
	{
		[Fact]
		public void TextFormating_WritesValueWithPrefixAndUnit()
		{
			Setup("");
			Step<TextFormating>("<TextFormating BaseVariable=\"Rise\" ActualValue=\"1.12E-11\" Unit=\"s\" />").ImplementPerformStep();
			Assert.Equal("11.20ps", Cfg("Rise"));
		}
	}
}
