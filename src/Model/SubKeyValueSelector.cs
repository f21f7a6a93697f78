using Zalnovel.Meta;
using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
    /// <summary>Карта значения по имени ключа.</summary>
    public class SubKeyValueSelector : IMetaTextSelector
    {
        /// <summary>Значение.</summary>
        public String Name { get; set; }

        /// <summary>Правило проверки.</summary>
        public Inspection IsMandatory { get; set; }

        /// <summary>Создает экземпляр карты значения по имени ключа.</summary>
        public SubKeyValueSelector(String name, Inspection ismandatory)
        {
            Name = name;
            IsMandatory = ismandatory;
        }

        /// <summary>Создает экземпляр карты значения по имени ключа.</summary>
        public SubKeyValueSelector(String name)
        {
            Name = name;
        }

        /// <summary>Выбрать данные.</summary>
        public Object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            var sub = root.QueryNode(Name);
            // The value after the colon is converted to the target type t.
            if (sub != null) return MetaTextTypeConverter.Convert(t, sub.KeyValue);
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return new List<string>();
            else if (IsMandatory != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);

            // бракованный результат
            return null;
        }
    }
}
