/*
 * Blazor page code that edits one taxpayer through a draft from TaxpayerService, where the user
 * attaches certificates and a logo and then saves. Each action runs through the base RunAsync with
 * the lifetime token, and the draft is disposed when replaced, after a successful save, or with
 * the page.
 */
using ObleNo.Application.Taxpayers;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Pages
{
    public partial class TaxpayerEditor : WorkflowComponent
    {
        [Parameter] public int Id { get; set; }
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private TaxpayerService Catalog { get; set; } = default!;
        private TaxpayerDraft? draft;
        private readonly Dictionary<CertificateSlot, string?> fileNames = [];
        private bool saved;
        private string? logoPreview;
        private int? loadedId;
        protected override Task OnParametersSetAsync()
        {
            // Skipping an unchanged Id keeps a repeated parameter pass from discarding the current
            // draft and its edits.
            if (loadedId == Id) return Task.CompletedTask;
            loadedId = Id;
            return RunAsync(() =>
            {
                // The previous draft is released before a new one begins, and all per-draft page
                // state is reset with it.
                draft?.Dispose();
                draft = Catalog.BeginEdit(Id);
                saved = false;
                logoPreview = null;
                fileNames.Clear();
                return Task.CompletedTask;
            });
        }
        private string? FileNameOf(CertificateSlot slot) => fileNames.GetValueOrDefault(slot);
        private Task Attach(CertificateSlot slot) => RunAsync(async () =>
        {
            var name = await Catalog.AttachCertificateAsync(draft!, slot, Lifetime.Token);
            // A null name leaves any previously shown file name for that slot unchanged.
            if (name is not null) fileNames[slot] = name;
        });
        private Task SelectLogo() => RunAsync(async () =>
        {
            var preview = await Catalog.AttachLogoAsync(draft!, Lifetime.Token);
            if (preview is not null) logoPreview = preview;
        });
        private Task Save() => RunAsync(async () =>
        {
            var result = await Catalog.SaveAsync(draft!, Lifetime.Token);
            saved = result.Saved;
            Notice = result.Message;
            // Only a successful save releases the draft; after a failure it stays for another
            // attempt.
            if (saved) { draft?.Dispose(); draft = null; }
        });
        public override void Dispose()
        {
            draft?.Dispose();
            base.Dispose();
        }
    }
}
