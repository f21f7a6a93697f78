/*
 * Collects the key names of a named subkey's direct children into a set, for properties carrying
 * the matching attribute. Each of the three optional Inspection rules is reported only when it is
 * not null: one for a missing subkey, one for a subkey with no children, and one passed with every
 * child to RegisterErrorOnAllChildNodes. A missing subkey yields null. The one-argument
 * constructor, which the attribute uses, leaves every rule null, so that form only gathers names.
 */
using Zalnovel.Meta;
using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
    /// <summary>Карта имен подключей.</summary>
    public class SubKeyChildNamesSelector : IMetaTextSelector
    {
        /// <summary>Имя подключа.</summary>
        public string Name { get; set; }

        /// <summary>Правило проверки.</summary>
        public Inspection IsMandatory { get; set; }

        /// <summary>Правило проверки.</summary>
        public Inspection ShouldNotBeEmpty { get; set; }

        /// <summary>Правило проверки.</summary>
        public Inspection ShouldSubKeysSealed { get; set; }

        /// <summary>Создает экземпляр карты имен подключей</summary>
        public SubKeyChildNamesSelector(String name, Inspection ismandatory, Inspection shouldnotbeempty, Inspection shouldsubkeyssealed)
        {
            Name = name;
            IsMandatory = ismandatory;
            ShouldNotBeEmpty = shouldnotbeempty;
            ShouldSubKeysSealed = shouldsubkeyssealed;
        }

        /// <summary>Создает экземпляр карты имен подключей</summary>
        public SubKeyChildNamesSelector(String name)
        {
            Name = name;
        }

        /// <summary>Выбрать данные.</summary>
        public Object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            // QueryNode looks the subkey up by Name under root; a null result is treated as the
            // subkey being absent.
            var sub = root.QueryNode(Name);
            if (sub != null) {
                // An empty subkey is still returned as an empty set after the report, not as null.
                if (sub.Nodes.Count == 0 && ShouldNotBeEmpty != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, sub, ShouldNotBeEmpty);
                var res = new HashSet<String>();
                if (ShouldSubKeysSealed != null) {
                    foreach (var node in sub.Nodes) {
                        // The HashSet drops repeated child keys, so two children both keyed "a"
                        // give one entry.
                        res.Add(node.Key);
                        reporter.RegisterErrorOnAllChildNodes(node, ShouldSubKeysSealed);
                    }
                } else {
                    foreach (var node in sub.Nodes) {
                        res.Add(node.Key);
                    }
                }
                return res;
                
            } else if (IsMandatory != null) reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);

            // бракованный результат
            return null;
        }
    }
}
