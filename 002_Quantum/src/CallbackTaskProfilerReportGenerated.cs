/*
 * Callback payload with ID 18 carrying a generated task profiler report as profiler context data.
 */
namespace Quantum
{
  using System;
  using Photon.Deterministic;
  using Quantum.Profiling;

  public sealed class CallbackTaskProfilerReportGenerated : QuantumGame.CallbackBase
  {
    public const Int32       ID = 18;
    public  ProfilerContextData Report;

    internal CallbackTaskProfilerReportGenerated(QuantumGame game) : base(ID, game)
    {
    }
  }
}
