/*
 * Declares two plain data classes with identical sets of ten settable string properties for a
 * disk: name, serial number, manufacturer, location, protocol, model, revision, encryption status,
 * type and state. Neither class has logic or constructors, so every property stays null until
 * assigned.
 */
namespace torderio.HddDPC621AV;

public class HddHexResult
{
    public string name { get; set; }
    public string serialNumber { get; set; }
    public string manufacturer { get; set; }
    public string location { get; set; }
    public string protocol { get; set; }
    public string model { get; set; }
    public string revision { get; set; }
    public string encryptionStatus { get; set; }
    public string type { get; set; }
    public string state { get; set; }
}

public class HddResult
{
    public string name { get; set; }
    public string serialNumber { get; set; }
    public string manufacturer { get; set; }
    public string location { get; set; }
    public string protocol { get; set; }
    public string model { get; set; }
    public string revision { get; set; }
    public string encryptionStatus { get; set; }
    public string type { get; set; }
    public string state { get; set; }
}
