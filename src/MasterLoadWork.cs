/*
 * Declares patching protocol options and the three master-load update states.
 */
using System.Windows;


namespace LEDController
{
    public enum PatchingProtocol
    {
        RunlineAVR,
        RunlineSTM32
    }

    enum MasterLoadUpdateStates
    {
        CONNECTED = 0,
        DISCONNECTED = 1,
        LOADED = 2
    }

}
