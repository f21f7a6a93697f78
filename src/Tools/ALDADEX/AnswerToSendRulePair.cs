using System;

using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.ALDADEX {
    /// <summary>
    /// Rewrites a full Answer block into a Send addressed to whoever triggered it, keeping the
    /// existing children as they are.
    /// </summary>
    class AnswerTransform: StructureTransformationRule {
        override public MetaTextLine GetPattern() {
            var pattern = new MetaTextLine(0, "Answer");
            // Each AddChildren group pairs a node with a wildcard, so Message must be present
            // while Set, Store and Receive may be absent.
            pattern.AddChildren<string>(
                "<sm-node(Message)>",               //Compared to the short version, nodes are mandatory
                "<sm-*>"
            );
            pattern.AddChildren<string>(
                "<sm-optional-section(Set)>",
                "<sm-*>"
            );
            pattern.AddChildren<string>(
                "<sm-optional-section(Store)>",
                "<sm-*>"
            );
            pattern.AddChildren<string>(
                "<sm-optional-section(Receive)>",
                "<sm-*>"
            );

            return pattern;
        }

        override public bool Fire(MetaTextLine root, StructuralMatchResult match) {
            root.Key = "Send";                      //This is the key part
            // The target is always the activator's source id, so a reply goes back to its trigger.
            root.KeyValue = "?activator.SourceId";

            return true;
        }
    }

    /// <summary>
    /// Rewrites the one-line form and adds the named message as a child node.
    /// </summary>
    class AnswerShortTransform : StructureTransformationRule {

        override public MetaTextLine GetPattern() {         //The pattern serves to identify one or more matching nodes
            return new MetaTextLine(0, "Answer : <sm-variable(Message)>");
        }

        override public bool Fire(MetaTextLine root, StructuralMatchResult match) { //'root' represents the root node of the matching 'MetaTextDocument'
            string message_name = match.QueryPropertyValue("Message");
            if(string.IsNullOrEmpty(message_name)) return false;                    //Make sure someone didn't mess with the pattern
            // A wildcard or an arrow reference is not a message name, so the rule declines and
            // leaves the line unchanged.
            if(message_name == "*" || message_name.StartsWith("->")) return false;  //But might be a (valid or erroneus) reference to something else, hence the check

            root.Key = "Send";                      //This is the key part
            root.KeyValue = "?activator.SourceId";

            MetaTextLine messageNode = root.AddNode(message_name);       //We got a reference to the newly inserted node for easy customization

            // Only an empty id is replaced, so an id already set on the node is kept.
            if(string.IsNullOrEmpty(messageNode.KeyValue))               //A non-identified body gets a default id
                messageNode.KeyValue = "1";

            return true;        //Signal the caller that we succeeded
        }
    }
}
