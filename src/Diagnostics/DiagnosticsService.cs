namespace DalnoVan.Diagnostics.Interfaces
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Levels of diagnostic reports
    /// </summary>
    public enum DiagnosticLevel
    {
        Verbose,
        Trace
    }

    /// <summary>
    /// Writes diagnostic reports to <see cref="System.Diagnostics.Trace"/>, one line per report
    /// </summary>
    public class DiagnosticsService
    {
        /// <summary>
        /// Created eagerly. Instance and GetDiagnosticsService give this one object.
        /// </summary>
        private static readonly DiagnosticsService instance = new DiagnosticsService();

        private DiagnosticsService()
        {
        }

        #region Properties
        /// <summary>
        /// Gets the diagnostics service
        /// </summary>
        public static DiagnosticsService Instance
        {
            get { return instance; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the diagnostics service
        /// </summary>
        /// <returns>The one diagnostics service</returns>
        public static DiagnosticsService GetDiagnosticsService()
        {
            return instance;
        }

        /// <summary>
        /// Writes one line with the level, the method that reported, the parameters and the messages.
        /// </summary>
        /// <param name="level">Level of the report</param>
        /// <param name="parameters">Parameters of the reporting method</param>
        /// <param name="messages">Messages</param>
        public void ReportDiagnosticInformation(DiagnosticLevel level, object[] parameters, params string[] messages)
        {
            // Frame 1 is the method that called this one. Reporting through a helper method would
            // name the helper instead, and JIT inlining can also change which frame this is.
            MethodBase caller = new StackFrame(1).GetMethod();
            string where = caller == null ? "?" : caller.DeclaringType.Name + "." + caller.Name;

            ArrayList values = new ArrayList();
            foreach (object parameter in parameters)
            {
                ICollection collection = parameter as ICollection;
                // Collections are shown one level deep. For example, an ArrayList of "C:\" and
                // "D:\" gives "[C:\, D:\]". Nested collections show only their ToString.
                values.Add(collection == null ? parameter : "[" + String.Join(", ", new ArrayList(collection).ToArray()) + "]");
            }

            // Produces, for example, "Trace VSSClient.StopVssService() message".
            System.Diagnostics.Trace.WriteLine(String.Format("{0} {1}({2}) {3}", level, where,
                String.Join(", ", values.ToArray()), String.Join(" ", messages)));
        }
        #endregion
    }
}
