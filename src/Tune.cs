namespace TelveLia
{
    // store tune informations from the server api (a calibration with its version).
    public class Tune : Calibration
    {
        public string Version { get; set; }
    }
}
