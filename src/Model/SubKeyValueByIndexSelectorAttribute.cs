namespace Zalnovel.Model
{
    /// <summary>Карта вложенности.</summary>
    public class SubKeyValueByIndexSelectorAttribute : MetaTextSelectAttribute
    {
        /// <summary>Создает экземпляр карты вложенности</summary>
        public SubKeyValueByIndexSelectorAttribute(int index, string key) :
            base(new SubKeyValueByIndexSelector(index, key))
        { }
    }
}
