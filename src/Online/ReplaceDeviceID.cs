/*
 * Reuses GetNewDeviceID's sealed reply parsing but posts the current device ID to
 * replace_device.php.
 */
using System.Xml.Serialization;

namespace Online
{
    public class ReplaceDeviceID : GetNewDeviceID
    {
        protected override string	service			{ get { return "replace_device.php"; } }
        protected override string	postVars		{ get { return string.Format("id={0}",TheOnline.instance.deviceID); } }
    }
}
