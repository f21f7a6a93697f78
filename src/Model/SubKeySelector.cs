/*
 * Returns the named subkey line of root as is, for properties typed MetaTextLine. When it is
 * absent, null is returned, and a message is reported against root if an IsMandatory rule is set.
 */
using Zalnovel.Meta;
using System;

namespace Zalnovel.Model
{
    /// <summary>Карта вложенности.</summary>
    public class SubKeySelector : IMetaTextSelector
    {
        /// <summary>Имя подключа.</summary>
        public String Name { get; set; }

        /// <summary>Правило проверки.</summary>
        public Inspection IsMandatory { get; set; }

        /// <summary>Создает экземпляр карты вложенности</summary>
        public SubKeySelector(String name, Inspection ismandatory)
        {
            Name = name;
            IsMandatory = ismandatory;
        }

        /// <summary>Создает экземпляр карты вложенности</summary>
        public SubKeySelector(String name)
        {
            // IsMandatory stays null here, so a missing subkey yields null without a report; the
            // attribute form uses this constructor.
            Name = name;
        }

        /// <summary>Выбрать данные.</summary>
        public Object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            var sub = root.QueryNode(Name);
            if (sub != null) return sub;

            else if (IsMandatory != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
            
            // бракованный результат
            return null;
        }
    }
}
