/*
 * Reads up to three files chosen in a Blazor file input, each at most 2 MB, into memory and passes
 * each one that passes SupportAttachmentPolicy to the parent through Added. Items and removal stay
 * with the parent. Only the last error is kept, since each one overwrites localError.
 */
using ObleNo.Application.Support;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace ObleNo.UI.Components;

public partial class SupportAttachmentPicker
{
    private string? localError;
    private int inputVersion;

    [Parameter] public IReadOnlyList<SupportAttachmentInput> Items { get; set; } = [];
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<SupportAttachmentInput> Added { get; set; }
    [Parameter] public EventCallback<SupportAttachmentInput> Remove { get; set; }

    private async Task SelectFiles(InputFileChangeEventArgs args)
    {
        localError = null;
        // With two items already attached, availableSlots is 1, so picking three files sets the
        // warning and only the first is read.
        var availableSlots = 3 - Items.Count;
        if (availableSlots <= 0) return;

        if (args.FileCount > availableSlots)
            localError = $"Solo puedes agregar {availableSlots} imagen(es) más.";

        foreach (var file in args.GetMultipleFiles(args.FileCount).Take(availableSlots))
        {
            // An oversized file still uses one of the slots taken above.
            if (file.Size > 2 * 1024 * 1024)
            {
                localError = $"{file.Name} excede el límite de 2 MB.";
                continue;
            }

            try
            {
                // The read limit matches the size check, so a stream longer than 2 MB cannot be
                // copied.
                await using var stream = file.OpenReadStream(2 * 1024 * 1024);
                using var copy = new MemoryStream((int)file.Size);
                await stream.CopyToAsync(copy);
                var attachment = new SupportAttachmentInput(Path.GetFileName(file.Name), file.ContentType, copy.ToArray());
                if (!SupportAttachmentPolicy.TryValidate(attachment, out var error))
                {
                    // Bytes of a rejected attachment are zeroed before being dropped.
                    Array.Clear(attachment.Content);
                    localError = $"{file.Name}: {error}";
                    continue;
                }
                await Added.InvokeAsync(attachment);
            }
            catch (IOException)
            {
                localError = $"No fue posible leer {file.Name}.";
            }
        }

        inputVersion++;
    }

    private static string Preview(SupportAttachmentInput item)
        => $"data:{SupportAttachmentPolicy.DetectContentType(item.Content)};base64,{Convert.ToBase64String(item.Content)}";

    /// <summary>
    /// For example, 1,572,864 bytes gives "1.5 MB" and 2,048 bytes gives "2 KB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1_048_576
        ? $"{bytes / 1024.0 / 1024.0:N1} MB"
        : $"{bytes / 1024.0:N0} KB";
}
