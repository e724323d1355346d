/*
 * Organizes XML files as described by XmlOrganizerRequest and reports the outcome as
 * XmlOrganizerResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Tools
{
    public interface IXmlOrganizerStore
    {
        Task<XmlOrganizerResult> OrganizeAsync(XmlOrganizerRequest request, CancellationToken ct);
    }
}
