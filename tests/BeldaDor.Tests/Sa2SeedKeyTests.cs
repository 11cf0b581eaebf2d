using System;
using TelveLia;
using Xunit;

public class Sa2SeedKeyTests
{
    [Fact]
    public void PublicCheckValue()
    {
        byte[] tape = Convert.FromHexString("68 02 81 49 93 a5 5a 55 aa 4a 05 87 81 05 95 26 68 05 82 49 84 5a a5 aa 55 87 03 f7 80 6a 4c".Replace(" ", ""));
        Assert.Equal(0x6a37f02eu, new Sa2SeedKey(tape, 0x1a1b1c1d).Execute());
    }

    [Theory]
    [InlineData("68039300000001494C", 0x0u, 0x3u)]                    // the loop body runs N times
    [InlineData("4A0587000000FF4C", 0x10u, 0x10u)]                     // carry clear: the next N bytes are skipped
    [InlineData("93000000014A0587000000FF4C", 0xFFFFFFFFu, 0xFFu)]     // add overflows: carry set, nothing skipped
    [InlineData("84000000024A0587000000FF4C", 0x1u, 0xFFFFFF00u)]      // subtract borrows: carry set
    [InlineData("814A0587000000FF4C", 0x80000001u, 0xFCu)]             // rotate left: the top bit goes round and into carry
    [InlineData("824A0587000000FF4C", 0x1u, 0x800000FFu)]              // rotate right: the low bit goes round and into carry
    [InlineData("6B0587000000FF4C87000000FF", 0x10u, 0x10u)]           // unconditional skip, and nothing runs after stop
    public void InstructionRules(string tape, uint seed, uint key)
    {
        Assert.Equal(key, new Sa2SeedKey(Convert.FromHexString(tape), seed).Execute());
    }
}
