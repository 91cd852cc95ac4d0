// Stand-in for the node model and its expression engine (Valvalix.Models.NodeModel): plain code
// that lets the dashboard run; expressions are plain names looked up among values the host hands in.
using System;
using System.Collections.Generic;

namespace Valvalix.Models.NodeModel
{
    public class FrameNode
    {
        public string symbol;

        public FrameNode(string symbol)
        {
            this.symbol = symbol;
        }
    }

    public class NodeTree
    {
        private readonly List<object> m_Nodes;

        public NodeTree(params object[] nodes)
        {
            m_Nodes = new List<object>(nodes);
        }

        public bool TryGetNode<T>(Func<T, bool> predicate, out T node)
        {
            foreach (var n in m_Nodes)
            {
                if (n is T t && predicate(t))
                {
                    node = t;
                    return true;
                }
            }

            node = default;
            return false;
        }
    }

    public class ValueParseContext
    {
        /// <summary>
        /// The named values expressions are read from.
        /// </summary>
        public readonly IDictionary<string, object> parserProvider;

        public ValueParseContext(IDictionary<string, object> values)
        {
            parserProvider = values;
        }
    }

    public readonly struct Resolved<T>
    {
        public readonly T value;

        public Resolved(T value)
        {
            this.value = value;
        }
    }

    public class ExpressionResolutionContext
    {
        public readonly ValueParseContext valueParseContext;

        public ExpressionResolutionContext(IDictionary<string, object> values)
        {
            valueParseContext = new ValueParseContext(values);
        }

        public Resolved<T> Resolve<T>(string expression, object scope, T fallback)
        {
            return expression != null &&
                   valueParseContext.parserProvider.TryGetValue(expression, out var value) &&
                   value is T t
                ? new Resolved<T>(t)
                : new Resolved<T>(fallback);
        }
    }
}
