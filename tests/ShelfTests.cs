using Xunit;

namespace Tests
{
    public class ShelfTests
    {
        [Fact]
        public void ShelfShowsEveryBookWithItsInfo()
        {
            using (var r = new Reader())
            {
                Assert.Single(r.Sent("func=bookrack"));
                Assert.True(r.Shows("书名:古诗"), Silverlight.StandIn.Tree.Dump());
            }
        }
    }
}
