namespace Generators.Configuration
{
    /// <summary>
    /// позволяет сохранить/восстановить настройки объекта
    /// </summary>
    public interface IConfigurable
    {
        /// <summary>
        /// Reads this object's settings from the bundle.
        /// </summary>
        void LoadSettings(Bundle bundle);
        void SaveSettings(Bundle bundle);
    }
}
