using Connected.ClusterAssignmentService.Datacontracts;

namespace IxnoLia.UI.Source.Model
{
    /// <summary>
    /// What a user signed in with: the email (ID) and password, the device they were given for, and
    /// how the billing service saw that device for them.
    /// </summary>
    public class Credentials
    {
        public string ID { get; set; }

        public string Password { get; set; }

        /// <summary>The hardware ID of the device (HardwareIdentifier.ReadLocal().Id).</summary>
        public string DeviceId { get; set; }

        public DeviceStatus UserDeviceAssociationStatus { get; set; }
    }
}
