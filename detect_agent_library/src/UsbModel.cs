/// <summary>
/// Holds an entry with string _id, key and name plus an accept flag.
/// </summary>
public class UsbModel
{
    public string _id { get; set; }
    public string key { get; set; }
    public string name { get; set; }
    public bool accept { get; set; }
}
