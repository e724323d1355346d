/*
 * Builds a Blazor panel by hand with RenderTreeBuilder to set up and watch a scheduled download
 * cycle against the SAT web service for one taxpayer. The parent passes in the stored
 * Configuration and a read-only Snapshot of the running job. The component edits a private draft
 * copy, and reloads it only when the identity key of Configuration changes. Save and run hand the
 * parent a fresh clone of the draft through callbacks, and cancel sends no data. Snapshot decides
 * the status text, whether the progress bar and history are shown, and which buttons are enabled.
 * Busy disables every input.
 */
using System.Globalization;
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Downloads;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// Code-only component with no Razor markup, so every element, attribute and sequence number is
/// written out below.
/// </summary>
public class WsSatAutomationPanel : ComponentBase
{
    /// <summary>
    /// Read only in OnParametersSet. Inputs never write to it, only to the draft copied from it.
    /// </summary>
    [Parameter][EditorRequired] public oUsuarioContribuyenteDescargaWsSAT Configuration { get; set; } = new();
    /// <summary>
    /// Starts from empty strings, false, nulls, zeros and an empty history, so the first render
    /// works before the parent passes a real snapshot.
    /// </summary>
    [Parameter][EditorRequired] public WsSatAutomationSnapshot Snapshot { get; set; } = new("", "", false, null, null, 0, 0, []);
    /// <summary>
    /// Disables every input, the save button and the run button. The cancel button ignores it, so a
    /// running process can still be stopped.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Receives a clone of the draft, so what the parent keeps does not change when the user goes
    /// on editing.
    /// </summary>
    [Parameter] public EventCallback<oUsuarioContribuyenteDescargaWsSAT> SaveConfiguration { get; set; }
    [Parameter] public EventCallback<oUsuarioContribuyenteDescargaWsSAT> RunRequested { get; set; }
    [Parameter] public EventCallback CancelRequested { get; set; }

    /// <summary>
    /// Marker attribute put on every element, including those inside raw markup strings, so the
    /// component's scoped styles match markup built in code.
    /// </summary>
    private const string Scope = "b-j1yz91xlui";
    /// <summary>
    /// Each entry is both the option text and its submitted value, because AddOption gets no value
    /// attribute for these. The entry is also the diff key.
    /// </summary>
    private static readonly string[] VoucherTypes = ["Todos", "Ingreso", "Egreso", "Pago", "Nómina", "Traslado"];
    private static readonly string[] VoucherStatuses = ["Todos", "Vigente", "Cancelado"];
    /// <summary>
    /// Working copy that all bindings write to. It reaches the parent only through Clone in Save or
    /// RunNow.
    /// </summary>
    private oUsuarioContribuyenteDescargaWsSAT draft = new();
    /// <summary>
    /// Null at first, so the first OnParametersSet always loads the draft.
    /// </summary>
    private string? loadedConfigurationKey;

    /// <summary>
    /// Example: Current 37 and Total 120 give 3700 / 120 = 30.83, which the int cast truncates to
    /// 30. Current above Total clamps to 100. Total 0 gives 0 and avoids dividing by zero.
    /// </summary>
    private int ProgressPercent => Snapshot.Total > 0
        ? (int)Math.Clamp((double)Snapshot.Current * 100 / Snapshot.Total, 0, 100)
        : 0;

    /// <summary>
    /// Runs on every parameter update. Unsaved edits survive as long as MAC, RFC and user id stay
    /// the same, even if the parent passes a new object with other values. Only a change of
    /// identity replaces the draft.
    /// </summary>
    protected override void OnParametersSet()
    {
        var key = $"{Configuration.MAC}|{Configuration.RFCContribuyente}|{Configuration.UsuarioContribuyenteID}";
        if (loadedConfigurationKey == key) return;
        loadedConfigurationKey = key;
        draft = Clone(Configuration);
    }

    /// <summary>
    /// Each section sits at a fixed sequence and opens its own region, so a section that is shown
    /// or hidden does not change the numbering of the others for the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ws-auto-panel");
        builder.AddAttribute(2, Scope);
        RenderHeader(builder, 3);
        RenderStatus(builder, 4);
        // The bar appears only while a job is running with a known total, which keeps
        // ProgressPercent from showing a meaningless 0.
        if (Snapshot.IsRunning && Snapshot.Total > 0) RenderProgress(builder, 5);
        RenderSettings(builder, 6);
        RenderActions(builder, 7);
        if (Snapshot.History.Count > 0) RenderHistory(builder, 8);
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, Scope);
        // Inserted as raw markup, so only literal text may go here, never user or snapshot data.
        builder.AddMarkupContent(2,
            $"<div {Scope}><span {Scope}>AUTOMATIZACIÓN LOCAL</span><h2 {Scope}>Descarga programada WS SAT</h2>" +
            $"<p {Scope}>Genera solicitudes, consulta su estado y descarga paquetes por contribuyente.</p></div>");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "ws-auto-state");
        // Lowercased copy of the status text that styles can use as a hook. The visible text below
        // keeps its original case.
        builder.AddAttribute(5, "data-state", Snapshot.Status.ToLowerInvariant());
        builder.AddAttribute(6, Scope);
        builder.AddContent(7, Snapshot.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the current message and the next generation and tracking times. A time that is not set
    /// shows the placeholder from ScheduleText.
    /// </summary>
    private void RenderStatus(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws-auto-status");
        builder.AddAttribute(2, Scope);
        RenderStatusItem(builder, 3, "Estado", Snapshot.Message);
        RenderStatusItem(builder, 4, "Próxima generación", ScheduleText(Snapshot.NextGeneration));
        RenderStatusItem(builder, 5, "Próximo seguimiento", ScheduleText(Snapshot.NextTracking));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The caption becomes raw markup, so callers pass only literal captions. The value is added as
    /// text content, which gets encoded.
    /// </summary>
    private static void RenderStatusItem(RenderTreeBuilder builder, int sequence, string caption, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, Scope);
        builder.AddMarkupContent(2, $"<small {Scope}>{caption}</small>");
        builder.OpenElement(3, "strong");
        builder.AddAttribute(4, Scope);
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderProgress(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws-auto-progress");
        builder.AddAttribute(2, Scope);
        builder.OpenComponent<IconProgress>(3);
        builder.AddComponentParameter(4, "Value", ProgressPercent);
        // N0 formats with the current culture. For example, 1234 of 5000 shows group separators
        // such as "1,234 de 5,000" under an English culture.
        builder.AddComponentParameter(5, "Label", $"{Snapshot.Current:N0} de {Snapshot.Total:N0}");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds the editable form over the draft. Each binder that fires re-renders the component.
    /// For example, choosing "Personalizado" in the range select makes the date fieldset appear on
    /// the next render.
    /// </summary>
    private void RenderSettings(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws-auto-grid");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "ws-auto-toggle");
        builder.AddAttribute(5, Scope);
        AddCheckbox(builder, 6, draft.Activo, (bool v) => draft.Activo = v);
        builder.AddMarkupContent(7,
            $"<span {Scope}><strong {Scope}>Automatización activa</strong>" +
            $"<small {Scope}>Funciona mientras ObleNo tenga una sesión iniciada.</small></span>");
        builder.CloseElement();

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "icon-field");
        builder.AddAttribute(10, Scope);
        builder.AddContent(11, "Hora de generación");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "time");
        builder.AddAttribute(14, "step", "60");
        builder.AddAttribute(15, "value", TimeValue(draft.HoraGeneracion));
        // Uses a plain handler instead of a binder, so text that cannot be parsed leaves the
        // stored time unchanged (see ChangeTime).
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeTime));
        builder.AddAttribute(17, "disabled", Busy);
        builder.AddAttribute(18, Scope);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "class", "icon-field");
        builder.AddAttribute(21, Scope);
        builder.AddContent(22, "Seguimiento cada");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "number");
        // min and max are only browser hints. The binder accepts any whole number, so the range is
        // not enforced here.
        builder.AddAttribute(25, "min", "5");
        builder.AddAttribute(26, "max", "1440");
        builder.AddAttribute(27, "disabled", Busy);
        builder.AddAttribute(28, "value", BindConverter.FormatValue(draft.IntervaloSeguimientoMinutos, CultureInfo.InvariantCulture));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => draft.IntervaloSeguimientoMinutos = v, draft.IntervaloSeguimientoMinutos, CultureInfo.InvariantCulture));
        // Marks value as changed by the browser, so the renderer resets the field when the bound
        // number differs from what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(30, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(31, $"<small {Scope}>Minutos entre consultas de estado y descarga.</small>");
        builder.CloseElement();

        // Options are spaced three sequences apart because AddOption uses sequence, sequence+1 and
        // sequence+2.
        RenderSelect(builder, 32, "Rango de la solicitud", draft.ModoRango, v => draft.ModoRango = v, options =>
        {
            AddOption(options, 0, "DiaActual", "Día actual");
            AddOption(options, 3, "MesActual", "Mes actual hasta hoy");
            AddOption(options, 6, "Personalizado", "Rango personalizado");
        });

        builder.OpenElement(33, "fieldset");
        builder.AddAttribute(34, "class", "ws-auto-days");
        builder.AddAttribute(35, Scope);
        builder.AddMarkupContent(36, $"<legend {Scope}>Días de generación</legend>");
        RenderCheck(builder, 37, " Lun", draft.Lunes, v => draft.Lunes = v);
        RenderCheck(builder, 38, " Mar", draft.Martes, v => draft.Martes = v);
        RenderCheck(builder, 39, " Mié", draft.Miercoles, v => draft.Miercoles = v);
        RenderCheck(builder, 40, " Jue", draft.Jueves, v => draft.Jueves = v);
        RenderCheck(builder, 41, " Vie", draft.Viernes, v => draft.Viernes = v);
        RenderCheck(builder, 42, " Sáb", draft.Sabado, v => draft.Sabado = v);
        RenderCheck(builder, 43, " Dom", draft.Domingo, v => draft.Domingo = v);
        builder.CloseElement();

        builder.OpenElement(44, "fieldset");
        builder.AddAttribute(45, Scope);
        builder.AddMarkupContent(46, $"<legend {Scope}>Dirección</legend>");
        RenderCheck(builder, 47, " Emitidos", draft.GenerarEmitidos, v => draft.GenerarEmitidos = v);
        RenderCheck(builder, 48, " Recibidos", draft.GenerarRecibidos, v => draft.GenerarRecibidos = v);
        builder.CloseElement();

        // Exact, case-sensitive match with the option value above. Any other mode hides the dates
        // but keeps their values in the draft.
        if (draft.ModoRango == "Personalizado")
        {
            builder.OpenElement(49, "fieldset");
            builder.AddAttribute(50, Scope);
            builder.AddMarkupContent(51, $"<legend {Scope}>Periodo personalizado</legend>");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "ws-auto-range");
            builder.AddAttribute(54, Scope);
            RenderDate(builder, 55, "Fecha desde", draft.FechaDesde, v => draft.FechaDesde = v);
            RenderDate(builder, 56, "Fecha hasta", draft.FechaHasta, v => draft.FechaHasta = v);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(57, "fieldset");
        builder.AddAttribute(58, "class", "ws-auto-options");
        builder.AddAttribute(59, Scope);
        builder.AddMarkupContent(60, $"<legend {Scope}>Solicitud SAT</legend>");
        RenderSelect(builder, 61, "Tipo de comprobante", draft.TipoComprobante, v => draft.TipoComprobante = v, options =>
        {
            // Every option in the loop shares sequence 0. SetKey with the option text lets the
            // diff tell them apart.
            foreach (var type in VoucherTypes) AddOption(options, 0, null, type, type);
        });
        RenderSelect(builder, 62, "Estado", draft.EstadoComprobante, v => draft.EstadoComprobante = v, options =>
        {
            foreach (var status in VoucherStatuses) AddOption(options, 0, null, status, status);
        });
        RenderSelect(builder, 63, "Tipo de consulta", draft.TipoConsulta, v => draft.TipoConsulta = v, options =>
        {
            // With no value attribute, the browser submits the option text, so the draft stores
            // "CFDI" or "Metadata" as shown.
            AddOption(options, 0, null, "CFDI");
            AddOption(options, 3, null, "Metadata");
        });
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws-auto-actions");
        builder.AddAttribute(2, Scope);

        builder.OpenComponent<IconButton>(3);
        builder.AddComponentParameter(4, "Disabled", Busy);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Guardar configuración")));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(7);
        builder.AddComponentParameter(8, "Variant", "primary");
        // Run is blocked while a job is already running, so a second cycle cannot be started from
        // here.
        builder.AddComponentParameter(9, "Disabled", Busy || Snapshot.IsRunning);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunNow));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Ejecutar ciclo ahora")));
        builder.CloseComponent();

        // Cancel exists only during a run and has no Disabled parameter.
        if (Snapshot.IsRunning)
        {
            builder.OpenComponent<IconButton>(12);
            builder.AddComponentParameter(13, "Variant", "danger");
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancelar proceso")));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderHistory(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws-auto-history");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<h3 {Scope}>Últimas operaciones</h3>");
        // Entries reuse the same sequence numbers with no key, so rows are matched by position.
        // The list is shown in the order Snapshot gives it.
        foreach (WsSatAutomationHistory entry in Snapshot.History)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, Scope);
            builder.OpenElement(6, "time");
            builder.AddAttribute(7, Scope);
            builder.AddContent(8, entry.Timestamp.ToString("dd/MM HH:mm"));
            builder.CloseElement();
            builder.OpenElement(9, "strong");
            builder.AddAttribute(10, Scope);
            builder.AddContent(11, entry.Action);
            builder.CloseElement();
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, Scope);
            builder.AddContent(14, entry.Message);
            builder.CloseElement();
            builder.OpenElement(15, "small");
            builder.AddAttribute(16, Scope);
            builder.AddContent(17, entry.Processed.ToString("N0"));
            builder.AddContent(18, " procesadas");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Captions start with a space to separate the text from the checkbox, because both sit inside
    /// the same label.
    /// </summary>
    private void RenderCheck(RenderTreeBuilder builder, int sequence, string caption, bool value, Action<bool> assign)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, Scope);
        AddCheckbox(builder, 2, value, assign);
        builder.AddContent(3, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by the activation toggle and the day and direction checks. The binder turns the
    /// browser's checked state into a bool and passes it to assign.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder builder, int sequence, bool value, Action<bool> assign)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "checkbox");
        builder.AddAttribute(2, "disabled", Busy);
        builder.AddAttribute(3, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, assign, value));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(5, Scope);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The options fragment is rendered inside the select. Callers give option sequences relative
    /// to that fragment, not to this method.
    /// </summary>
    private void RenderSelect(RenderTreeBuilder builder, int sequence, string caption, string? value, Action<string?> assign, RenderFragment options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "icon-field");
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, caption);
        builder.OpenElement(4, "select");
        builder.AddAttribute(5, "disabled", Busy);
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, assign, value));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(8, Scope);
        builder.AddContent(9, options);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Option frames go straight into the caller's fragment, with no region. Without a value
    /// attribute, the browser uses the text as the value.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string? value, string text, object? key = null)
    {
        builder.OpenElement(sequence, "option");
        if (value is not null) builder.AddAttribute(sequence + 1, "value", value);
        builder.AddAttribute(sequence + 1, Scope);
        if (key is not null) builder.SetKey(key);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Date inputs exchange values in yyyy-MM-dd. Formatting and parsing both use the invariant
    /// culture, so the user's locale cannot change how the date is read.
    /// </summary>
    private void RenderDate(RenderTreeBuilder builder, int sequence, string caption, DateTime value, Action<DateTime> assign)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "icon-field");
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, caption);
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "date");
        builder.AddAttribute(6, "disabled", Busy);
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, assign, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(9, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Null shows "Sin programar". Otherwise the time shows as, for example, "05/03/2025 14:30".
    /// </summary>
    private static string ScheduleText(DateTime? value) => value?.ToString("dd/MM/yyyy HH:mm") ?? "Sin programar";

    /// <summary>
    /// For example, "07:30" becomes 7 h 30 min. An empty value or one that cannot be parsed is
    /// ignored, and the previous time stays.
    /// </summary>
    private void ChangeTime(ChangeEventArgs e)
    {
        if (TimeSpan.TryParse(e.Value?.ToString(), out var time)) draft.HoraGeneracion = time;
    }

    /// <summary>
    /// Each call sends a new clone, so the parent and the draft never share an instance.
    /// </summary>
    private Task Save() => SaveConfiguration.InvokeAsync(Clone(draft));
    private Task RunNow() => RunRequested.InvokeAsync(Clone(draft));
    private Task Cancel() => CancelRequested.InvokeAsync();

    /// <summary>
    /// Gives the hours part of the TimeSpan in 24-hour form, for example 7:05 becomes "07:05",
    /// which is what a time input expects. Any days part is dropped.
    /// </summary>
    private static string TimeValue(TimeSpan value) => value.ToString(@"hh\:mm");
    /// <summary>
    /// Copies each listed property by hand. A property not listed here keeps its default in the
    /// copy sent to the parent and loaded into the draft.
    /// </summary>
    private static oUsuarioContribuyenteDescargaWsSAT Clone(oUsuarioContribuyenteDescargaWsSAT x) => new()
    {
        ID = x.ID, UsuarioContribuyenteID = x.UsuarioContribuyenteID, MAC = x.MAC,
        RFCContribuyente = x.RFCContribuyente, Activo = x.Activo, Lunes = x.Lunes,
        Martes = x.Martes, Miercoles = x.Miercoles, Jueves = x.Jueves, Viernes = x.Viernes,
        Sabado = x.Sabado, Domingo = x.Domingo, HoraGeneracion = x.HoraGeneracion,
        IntervaloSeguimientoMinutos = x.IntervaloSeguimientoMinutos,
        GenerarEmitidos = x.GenerarEmitidos, GenerarRecibidos = x.GenerarRecibidos,
        ModoRango = x.ModoRango, FechaDesde = x.FechaDesde, FechaHasta = x.FechaHasta,
        TipoComprobante = x.TipoComprobante, EstadoComprobante = x.EstadoComprobante,
        TipoConsulta = x.TipoConsulta, UltimaGeneracion = x.UltimaGeneracion,
        ProximaGeneracion = x.ProximaGeneracion, UltimoSeguimiento = x.UltimoSeguimiento,
        ProximoSeguimiento = x.ProximoSeguimiento
    };
}
