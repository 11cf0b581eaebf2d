using System.Runtime.InteropServices;

namespace TelveLia
{
    public class SleepModeManager
    {
        // Constants for the SetThreadExecutionState API
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        // Function to prevent the system from entering sleep mode
        public static void PreventSleepMode()
        {
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }

        // Function to allow the system to enter sleep mode again
        public static void AllowSleepMode()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
        }

        // Import the SetThreadExecutionState function from the Kernel32.dll
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);
    }
}
