/*
 * Base classes for generators that put message types into a builder. Generate adds host message
 * types first, then device message types, each from an overridable iterator that yields nothing by
 * default. The tags given at construction are kept for subclasses to attach to their messages. The
 * second class adds a struct of parameters, which are validated just before generation.
 */
#nullable enable

using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
	public abstract class MessageTypeGenerator<THeaderTypeProvider> : IProtocolDefinitionGenerator
	{
		protected readonly THeaderTypeProvider m_HeaderTypeProvider;
		protected readonly IReadOnlyCollection<string> m_Tags;

		protected virtual IEnumerable<MessageType> GenerateHostMessageTypes() { yield break; }

		protected virtual IEnumerable<MessageType> GenerateDeviceMessageTypes() { yield break; }

		public MessageTypeGenerator(THeaderTypeProvider headerTypeProvider, params string[] tags)
		{
			m_HeaderTypeProvider = headerTypeProvider;
			// The params array is copied into a read-only list, so the caller cannot change the
			// tags afterwards.
			m_Tags = new List<string>(tags).AsReadOnly();
		}

		public virtual void Generate(in ProtocolDefinitionBuilder builder)
		{
			foreach (MessageType hostMessageType in GenerateHostMessageTypes())
				builder.AddHostMessageType(hostMessageType);

			foreach (MessageType deviceMessageType in GenerateDeviceMessageTypes())
				builder.AddDeviceMessageType(deviceMessageType);
		}
	}

	public abstract class MessageTypeGenerator<THeaderTypeProvider, TParameters> : MessageTypeGenerator<THeaderTypeProvider> where TParameters : struct
	{
		protected TParameters m_Parameters;
		protected abstract void AssertParametersValid(in TParameters parameters);

		/// <summary>
		/// The ref return lets callers change fields in place. Those changes are only validated
		/// when Generate runs.
		/// </summary>
		public ref TParameters parameters => ref m_Parameters;

		public MessageTypeGenerator(in THeaderTypeProvider headerTypeProvider, params string[] tags)
			: base(headerTypeProvider, tags)
		{
		}

		public MessageTypeGenerator(in THeaderTypeProvider headerTypeProvider, in TParameters parameters, params string[] tags)
			: base(headerTypeProvider, tags)
		{
			m_Parameters = parameters;
		}

		public void Generate(in ProtocolDefinitionBuilder builder, in TParameters parameters)
		{
			// The parameters stay stored after this call, so a later parameterless Generate reuses
			// them.
			m_Parameters = parameters;

			Generate(in builder);
		}

		public override void Generate(in ProtocolDefinitionBuilder builder)
		{
			// Validation runs before the base method adds any message type to the builder.
			AssertParametersValid(in m_Parameters);

			base.Generate(in builder);
		}
	}
}
