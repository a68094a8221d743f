using System.Threading;
using Microsoft.Win32;

namespace StaticTools
{
    /// <summary>
    /// Hands the wanted state of the laptop's devices to the BRIVERIA Flip Service
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Turns the touchpad on or off
        /// </summary>
        /// <param name="bOn">true to turn it on</param>
        /// <param name="bWithEvent">its first element tells whether to signal the service</param>
        public static void SetTouchPad(bool bOn, bool[] bWithEvent)
        {
            SetDevice("TouchPad", bOn, bWithEvent[0]);
        }

        /// <summary>
        /// Turns the keyboard light on or off and signals the service
        /// </summary>
        /// <param name="bOn">true to turn it on</param>
        public static void SetLightKeyboardWithEvent(bool bOn)
        {
            SetDevice("LightKeyboard", bOn, true);
        }

        /// <summary>
        /// Turns the G-sensor on or off
        /// </summary>
        /// <param name="bOn">true to turn it on</param>
        public static void SetGSensor(bool bOn)
        {
            SetDevice("GSensor", bOn, false);
        }

        private static void SetDevice(string valueName, bool bOn, bool bSignal)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\Flip Service", valueName, bOn ? 1 : 0, RegistryValueKind.DWord);
            if (bSignal)
            {
                using (EventWaitHandle serviceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\BRIVERIA Flip Service"))
                {
                    serviceEvent.Set();
                }
            }
        }
    }
}
