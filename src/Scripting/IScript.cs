using System;
using BootLoader;

namespace Scripting
{
    /// <summary>
    /// A one-click upgrade script. MainForm calls Initialize once it is loaded, btnSingleClick on a
    /// worker when the one-click button is pressed, and the event methods as things happen.
    /// </summary>
    public interface IScript
    {
        void Initialize(MainForm HostForm);
        void btnSingleClick();
        void SingleClickCompleted();
        void eventWriteCompleted();
        void eventUserDeviceDetected();
        void eventBootDeviceDetected();
        void eventUserDeviceLost();
        void eventBootDeviceLost();
        void eventUpdateUI();
        void eventCbxXmlDesc_SelectedIndexChanged(object sender, EventArgs e);
    }
}
