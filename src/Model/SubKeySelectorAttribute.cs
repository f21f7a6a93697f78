namespace Zalnovel.Model
{
    /// <summary>Карта вложенности.</summary>
    public class SubKeySelectorAttribute : MetaTextSelectAttribute
    {
        /// <summary>Создает экземпляр карты вложенности</summary>
        public SubKeySelectorAttribute(string name) : 
            base(new SubKeySelector(name))
        {}
    }
}
