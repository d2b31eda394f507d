/*
 * Declares the contract that turns an assessment and its valuation result snapshot into summary
 * text.
 */
using System.Text.Json;
using Braverio.Core;

namespace Braverio.AI;

public interface IValuationNarrativeService
{
    string CreateSummary(Assessment assessment, ValuationResultSnapshot result);
}
