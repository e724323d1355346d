/*
 * Filter and summary-group records for the DIOT screens.
 */
namespace ObleNo.Application.Cfdi;
public sealed record DiotFilter(int Year, int Period);
public sealed record DiotGroup(string Name, int Documents, int ThirdParties, decimal Amount);
