/// <summary>
/// Holds four settable string properties: key, type, value and _id.
/// </summary>
public class InputModel
{
    public string key { get; set; }
    public string type { get; set; }
    public string value { get; set; }
    public string _id { get; set; }
}
