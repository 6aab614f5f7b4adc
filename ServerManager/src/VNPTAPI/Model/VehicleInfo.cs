/*
 * Holds a vehicle's licence and type details. createAllVNPT serializes the whole object into the
 * invoice request's vehicle field when one is given, and sends null otherwise.
 */
namespace VNPTAPI.Model
{
    public class VehicleInfo
    {
        public string LicenseId { get; set; }
        public int VehicleType { get; set; }
        public string LicenseColor { get; set; }
        public string SubjectType { get; set; }
        public string LicenseType { get; set; }
        public string VehicleKind { get; set; }

        public VehicleInfo(string licenseId, int vehicleType, string licenseColor, string subjectType, string licenseType, string vehicleKind)
        {
            this.LicenseId = licenseId;
            this.VehicleType = vehicleType;
            this.LicenseColor = licenseColor;
            this.SubjectType = subjectType;
            this.LicenseType = licenseType;
            this.VehicleKind = vehicleKind;
        }
    }
}
