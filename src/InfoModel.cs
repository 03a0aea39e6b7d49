namespace iikoConnectorForSymelin
{
    /// <summary>
    /// Data context of TareSettingsForm.
    /// </summary>
    public class InfoModel
    {
    }
}
