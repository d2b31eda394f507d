/*
 * Declares three scope values: Self, Team and Organization.
 */
using Braverio.Core;

namespace Braverio.Application;

public enum EmployeeEffectivenessScope
{
    Self,
    Team,
    Organization
}
