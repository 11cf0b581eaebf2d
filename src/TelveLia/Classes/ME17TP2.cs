using System.Collections.Generic;
using System.Linq;
using MahApps.Metro.Controls.Dialogs;

namespace TelveLia
{
    // ME17 over TP2.0: the MED9TP2 flash, whose blocks are the calibration's own address ranges.
    public class ME17TP2 : MED9TP2
    {
        private LinkedList<int> calibrationStart;
        private LinkedList<int> calibrationEnd;

        public ME17TP2(MahApps.Metro.Controls.MetroWindow window) : base(window)
        {
        }

        public override void FlashFile(string inputFilePath, byte[] sa2InstructionTape, LinkedList<int> blockStart, LinkedList<int> blockEnd, ProgressDialogController controller, Data data, bool recovery)
        {
            calibrationStart = blockStart;
            calibrationEnd = blockEnd;
            base.FlashFile(inputFilePath, sa2InstructionTape, blockStart, blockEnd, controller, data, recovery);
        }

        protected override bool LoadBlocks(string inputFilePath)
        {
            if (!ReadByteFromFile(inputFilePath)) return false;
            this.blockStart = calibrationStart;
            this.blockEnd = calibrationEnd;
            for (int i = 0; i < blockStart.Count; i++)
            {
                blocks.AddLast(SelectBytesWithAddressRange(blockStart.ElementAt(i), blockEnd.ElementAt(i)));
            }
            return true;
        }
    }
}
