namespace Zalnovel.Model
{
    /// <summary>Карта имен подключей.</summary>
    public class SubKeyChildNamesSelectorAttribute : MetaTextSelectAttribute
    {
        /// <summary>Создает экземпляр карты имен подключей</summary>
        public SubKeyChildNamesSelectorAttribute(string name) :
            base(new SubKeyChildNamesSelector(name))
        { }
    }
}
