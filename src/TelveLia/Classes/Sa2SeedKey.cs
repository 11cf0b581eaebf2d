using System.IO;

namespace TelveLia
{
    // Runs VW's SA2 seed/key bytecode (the security access tape of a calibration) on a seed.
    public class Sa2SeedKey
    {
        private readonly byte[] tape;
        private uint register;
        private bool carry = false;

        public Sa2SeedKey(byte[] tape, uint seed)
        {
            this.tape = tape;
            register = seed;
        }

        // Executes the tape from its start; the register at its end is the key.
        public uint Execute()
        {
            int position = 0;
            int loopStart = 0;
            int loopCount = 0;
            while (position < tape.Length)
            {
                switch (tape[position++])
                {
                    case 0x81: // rotate left
                        carry = (register & 0x80000000) != 0;
                        register = (register << 1) | (carry ? 1u : 0u);
                        break;
                    case 0x82: // rotate right
                        carry = (register & 1) != 0;
                        register = (register >> 1) | (carry ? 0x80000000 : 0u);
                        break;
                    case 0x93: // add
                        uint addend = ReadOperand(ref position);
                        carry = register + addend < register;
                        register += addend;
                        break;
                    case 0x84: // subtract
                        uint subtrahend = ReadOperand(ref position);
                        carry = subtrahend > register;
                        register -= subtrahend;
                        break;
                    case 0x87: // xor
                        register ^= ReadOperand(ref position);
                        break;
                    case 0x68: // loop start
                        loopCount = tape[position++];
                        loopStart = position;
                        break;
                    case 0x49: // loop end
                        if (--loopCount > 0)
                        {
                            position = loopStart;
                        }
                        break;
                    case 0x4A: // skip when carry is clear
                        int length = tape[position++];
                        if (!carry)
                        {
                            position += length;
                        }
                        break;
                    case 0x6B: // skip
                        position += tape[position] + 1;
                        break;
                    case 0x4C: // stop
                        return register;
                    default:
                        throw new InvalidDataException($"Unknown SA2 instruction 0x{tape[position - 1]:X2}.");
                }
            }
            return register;
        }

        private uint ReadOperand(ref int position)
        {
            uint operand = (uint)(tape[position] << 24 | tape[position + 1] << 16 | tape[position + 2] << 8 | tape[position + 3]);
            position += 4;
            return operand;
        }
    }
}
