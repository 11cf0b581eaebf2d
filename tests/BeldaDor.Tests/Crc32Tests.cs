using System;
using System.IO;
using System.Text;
using TelveLia;
using Xunit;

public class Crc32Tests
{
    [Fact]
    public void ChecksAFileAsTheDealerWindowDoes()
    {
        using MemoryStream file = new MemoryStream(Encoding.ASCII.GetBytes("123456789"));
        Assert.Equal("cbf43926", Convert.ToHexString(new Crc32().ComputeHash(file)).ToLower());
    }
}
