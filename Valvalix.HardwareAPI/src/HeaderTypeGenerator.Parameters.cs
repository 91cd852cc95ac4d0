/*
 * Adds a struct of parameters to a header type generator. The parameters are kept in one field,
 * which can be set through a constructor, through the ref property, or per call to Generate. Every
 * Generate passes that field to the subclass's AssertParametersValid before running the base
 * generation.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public abstract partial class HeaderTypeGenerator<THeaderTypeProvider, TParameters>
        : HeaderTypeGenerator<THeaderTypeProvider>
        where TParameters : struct
    {
        protected TParameters m_Parameters;
        protected abstract void AssertParametersValid(in TParameters parameters);

        /// <summary>
        /// Returns a reference to the stored struct, so a caller can change one member in place
        /// without copying the whole struct back.
        /// </summary>
        public ref TParameters parameters => ref m_Parameters;

        public HeaderTypeGenerator(in THeaderTypeProvider headerTypeProvider)
            : base(in headerTypeProvider) { }

        public HeaderTypeGenerator(in THeaderTypeProvider headerTypeProvider, in TParameters parameters)
            : base(in headerTypeProvider)
        {
            m_Parameters = parameters;
        }

        public void Generate(in ProtocolDefinitionBuilder builder, in TParameters parameters)
        {
            // The parameters are stored before delegating, so later Generate(builder) calls
            // without parameters reuse them.
            m_Parameters = parameters;
            Generate(in builder);
        }

        public override void Generate(in ProtocolDefinitionBuilder builder)
        {
            AssertParametersValid(in m_Parameters);
            base.Generate(in builder);
        }
    }
}
