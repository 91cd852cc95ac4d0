// Stand-in for the node-tree visualizer (Valvalix.Unity.NodeModel), a renderer: it keeps the tree,
// context, orientation and data provider the host hands it, and draws nothing.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Valvalix.Models.NodeModel;
using Valvalix.Models.Pantograph;

namespace Valvalix.Unity.NodeModel
{
    public interface IDataProvider
    {
        bool TryGetValue<TGroup, TValue>(int index, out TValue value);
    }

    public class NodeTreeContext
    {
        private readonly Dictionary<object, Component> m_Components = new Dictionary<object, Component>();

        public readonly ExpressionResolutionContext expressionResolutionContext;

        public NodeTreeContext(ExpressionResolutionContext expressionResolutionContext)
        {
            this.expressionResolutionContext = expressionResolutionContext;
        }

        public void Add(object node, Component component)
        {
            m_Components[node] = component;
        }

        public bool TryGetComponent<TNode, TComponent>(TNode node, out TComponent component)
        {
            if (node != null && m_Components.TryGetValue(node, out var c) && c is TComponent t)
            {
                component = t;
                return true;
            }

            component = default;
            return false;
        }
    }

    public class NodeTreeVisualizer : MonoBehaviour
    {
        public UnityEvent onRepopulateContext { get; } = new UnityEvent();

        public NodeTree tree { get; private set; }

        public NodeTreeContext context { get; private set; }

        public Quaternion orientation { get; set; } = Quaternion.identity;

        public IDataProvider dataProvider { get; private set; }

        public void Populate(NodeTree tree, NodeTreeContext context)
        {
            this.tree = tree;
            this.context = context;
            onRepopulateContext.Invoke();
        }

        public void SetDataProvider(IDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
        }
    }

    public class FrameComponent : MonoBehaviour
    {
        public UnityEvent onUpdateGraphics { get; } = new UnityEvent();

        public void UpdateGraphics()
        {
            onUpdateGraphics.Invoke();
        }
    }

    public class PantographComponent : MonoBehaviour
    {
        public PantographSolution solution;
    }
}
