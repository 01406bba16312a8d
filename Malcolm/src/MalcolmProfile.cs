namespace Malcolm
{
    /// <summary>
    /// The profile manager, handed to MiniviewProfilePage.
    /// </summary>
    public class MalcolmProfile
    {
    }
}
