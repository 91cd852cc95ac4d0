namespace Valvalix.HardwareAPI.Protocol
{
    /// <summary>
    /// Generate reads these parameters through .Value without further checks, so any missing one
    /// has to fail here with a clear message instead.
    /// </summary>
    public static class ControllerParametersUtility
    {
        /// <summary>
        /// Asserts whether or not <paramref name="parameters"/> is complete, and throws an exception if it is not.
        /// </summary>
        /// <param name="parameters">The parameters to assert being complete.</param>
        public static void AssertValid(in ControllerParameters parameters)
        {
            // This local helper always throws, so the first missing field ends the check and later
            // fields are not reported.
            void Throw(string name) => throw new System.InvalidOperationException("The public field parameters." + name + " must have a non-null value assigned to it before calling Generate.");

            if (!parameters.motorCount.HasValue)
            {
                Throw(nameof(parameters.motorCount));
            }

            if (!parameters.encoderCount.HasValue)
            {
                Throw(nameof(parameters.encoderCount));
            }

            // An empty array passes this check and results in a joint state with no encoder
            // fields.
            if (parameters.encoderElements == null)
            {
                Throw(nameof(parameters.encoderElements));
            }

            if (!parameters.errorByte.HasValue)
            {
                Throw(nameof(parameters.errorByte));
            }

            if (!parameters.temperatureSensorLayout.HasValue)
            {
                Throw(nameof(parameters.temperatureSensorLayout));
            }
        }
    }
}
