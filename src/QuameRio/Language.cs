namespace QuameRio
{
    /// <summary>
    /// Plain data holder with public fields; nothing is validated on assignment.
    /// </summary>
    public class Language
    {
        public string KeyName;
        public string DisplayName;
        public string DisplayNativeName;
        public bool Beta;
    }

    // An object the engine updates before the dirty widgets (Engine.AddDirtyObject).
    public interface IUpdatable
    {
        void Update();
    }
}
