/*
 * Base type for the ECU flash protocols: FlashCalibration picks a subclass by part number and
 * calls FlashFile with the file path, security tape, block ranges, progress dialog and Data. The
 * base methods do nothing, and the ID and brick-state fields are only declared here.
 */
using System.Collections.Generic;
using SAE.J2534.Exceptions;
using System.Linq.Expressions;
using System.Windows;
using SAE.J2534;
using System.Dynamic;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.Controls;

namespace TelveLia
{
    // Virtual class abstracting the flash protocol
    public class Flasher
    {
        internal byte rxId;
        internal byte rxIdPrefix;
        internal byte txId;
        internal byte txIdPrefix;

        public bool expectingA8 = false;
        public bool checkForBrick = false;
        public bool brickedECU = false;
        public Data data;

        public virtual void FlashFile(string inputFilePath, 
            byte[] sa2InstructionTape, 
            LinkedList<int> blockStart, 
            LinkedList<int> blockEnd,
            ProgressDialogController controller, 
            Data data,
            bool recovery = false) { }

        public virtual void OK() { }
    }
}
