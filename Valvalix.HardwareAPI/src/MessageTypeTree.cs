/*
 * Arranges message types into a tree keyed by header type, with groups as inner nodes and messages
 * as leaves, so they can be written out nested by group. The constructor walks each message's
 * group chain from the root inward, creating or reusing group nodes, then adds the message as a
 * leaf. Traverse visits the tree depth first and brackets each group's children between begin and
 * end callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Valvalix.HardwareAPI.Protocol
{
    public class MessageTypeTree
    {
        /// <summary>
        /// Children keyed by the header type at this level; a group and a message with the same
        /// header under one parent cannot coexist.
        /// </summary>
        protected internal Dictionary<HeaderType, MessageTypeTree> m_Children;
        public IQualified qualifier { get; }
        public IEnumerable<MessageTypeTree> children => m_Children.Values;
        private MessageTypeTree()
        {
            m_Children = new Dictionary<HeaderType, MessageTypeTree>();
        }
        
        private MessageTypeTree(IQualified qualifier) : this()
        {
            this.qualifier = qualifier;
        }
        public MessageTypeTree(IEnumerable<MessageType> messageTypes) : this()
        {
            var parentGroupList = new List<MessageTypeGroup>();
            foreach (var messageType in messageTypes)
            {
                
                parentGroupList.Clear();
                MessageTypeGroup group;
                // Collects the groups outermost first, so for a message in group B inside group A
                // the list is [A, B].
                for (group = messageType.group; group != null; group = group.group)
                {
                    parentGroupList.Insert(0, group);
                }


                var parentTree = this;
                for (var j = 0; j < parentGroupList.Count; j++)
                {
                    // An existing node for this group's header is reused, but a message leaf
                    // already at that key blocks descent; the error marks the clashing header, for
                    // example A/[B].
                    if (!parentTree.m_Children.TryGetValue(parentGroupList[j].headerType, out var tree))
                    {
                        tree = new MessageTypeTree(parentGroupList[j]);
                        parentTree.m_Children.Add(parentGroupList[j].headerType, tree);
                    } else if (tree.qualifier is MessageType)
                    {
                        throw new Exception(
                            $"Header type {string.Join("/", Enumerable.Range(0, j).Select(x => parentGroupList[x].headerType.name).Append($"[{parentGroupList[j].headerType.name}]"))} not available.");
                    }
                    parentTree = tree;
                }

                // Adding a message whose header is already taken at this level, by a message or a
                // group, makes Dictionary.Add throw.
                var childTree = new MessageTypeTree(messageType);
                parentTree.m_Children.Add(messageType.headerType, childTree);
            }
        }

        private void Traverse(MessageTypeTree tree, Action<MessageTypeGroup> beginGroupCallback, Action<MessageType> visitMessageTypeCallback, Action endGroupCallback)
        {
            foreach (var child in tree.m_Children.Values)
            {
                if (child.qualifier == null)
                {
                    throw new NullReferenceException("qualifier cannot be null.");
                }

                if (child.qualifier is MessageType messageType)
                {
                    visitMessageTypeCallback(messageType);
                } else if (child.qualifier is MessageTypeGroup messageTypeGroup)
                {
                    // Begin and end calls are paired around each group's children, which lets
                    // callers keep a stack of open groups.
                    beginGroupCallback(messageTypeGroup);
                    Traverse(child, beginGroupCallback, visitMessageTypeCallback, endGroupCallback);
                    endGroupCallback();
                }
            }
        }

        /// <summary>
        /// Starts at this root, whose own qualifier is null and is never passed to a callback.
        /// </summary>
        public void Traverse(Action<MessageTypeGroup> beginGroupCallback, Action<MessageType> visitMessageTypeCallback, Action endGroupCallback)
        {
            Traverse(this, beginGroupCallback, visitMessageTypeCallback, endGroupCallback);
        }
    }
}
