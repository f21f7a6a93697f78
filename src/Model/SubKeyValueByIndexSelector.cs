using Zalnovel.Meta;
using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
    /// <summary>Карта значения по имени ключа.</summary>
    public class SubKeyValueByIndexSelector : IMetaTextSelector
    {
        /// <summary>Значение.</summary>
        public int Index { get; set; }

        /// <summary>Значение.</summary>
        public String Name { get; set; }


        /// <summary>Правило проверки.</summary>
        public Inspection IsMandatory { get; set; }

        /// <summary>Создает экземпляр карты значения по имени ключа.</summary>
        public SubKeyValueByIndexSelector(int index, String name, Inspection ismandatory)
        {
            Index = index;
            Name = name;
            IsMandatory = ismandatory;
        }

        /// <summary>Создает экземпляр карты значения по имени ключа.</summary>
        public SubKeyValueByIndexSelector(int index, String name)
        {
            Index = index;
            Name = name;
        }

        /// <summary>Выбрать данные.</summary>
        public Object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            // An index past the end of the children skips the lookup and falls through to the
            // root-level report.
            if (Index < root.Nodes.Count) {
                var sub = root.Nodes[Index].QueryNode(Name);
                if (sub != null) return MetaTextTypeConverter.Convert(t, sub.KeyValue);
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return new List<string>();
                else if (IsMandatory != null) { reporter.RegisterMessage(MetaTextSelectionMode.Key, root.Nodes[Index], IsMandatory); return null; }
            }
            // Reached when the index is past the children: the missing key is reported on the root.
            if (IsMandatory != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);

            // бракованный результат
            return null;
        }
    }
}
