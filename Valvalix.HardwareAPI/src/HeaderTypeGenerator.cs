/*
 * Base class for generators that add header types to a builder. Subclasses yield the headers from
 * GenerateHeaderTypes, built from the provider given at construction, and Generate adds them to
 * the builder in the order they are yielded.
 */
#nullable enable

using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
	public abstract class HeaderTypeGenerator<THeaderTypeProvider> : IProtocolDefinitionGenerator
	{
		protected THeaderTypeProvider m_HeaderTypeProvider;

		protected abstract IEnumerable<HeaderType> GenerateHeaderTypes();

		public HeaderTypeGenerator(in THeaderTypeProvider headerTypeProvider)
		{
			m_HeaderTypeProvider = headerTypeProvider;
		}

		public virtual void Generate(in ProtocolDefinitionBuilder builder)
		{
			foreach (HeaderType headerType in GenerateHeaderTypes())
				builder.AddHeaderType(headerType);
		}
	}
}
