/*
 * Result of a single effectiveness load: the scope applied, its caption, the sorted employee rows
 * and explanatory notes. The constructor creates both lists so callers can add to them directly.
 */
namespace Braverio.Application
{
	public sealed class EmployeeEffectivenessSnapshot
	{
		public EmployeeEffectivenessSnapshot()
		{
			Employees = new System.Collections.Generic.List<EmployeeEffectivenessRow>();
			DataLimitations = new System.Collections.Generic.List<string>();
		}
		public EmployeeEffectivenessScope Scope { get; set; }
		public string ScopeCaption { get; set; }
		public System.Collections.Generic.IList<EmployeeEffectivenessRow> Employees { get; set; }
		public System.Collections.Generic.IList<string> DataLimitations { get; set; }
	}
}
