/*
 * Bundles many typed result lists into one mutable object with a public getter and setter for each
 * list. Each list starts empty, so a fresh instance can be read or appended to without null
 * checks. A caller that assigns null through a setter removes that guarantee for the list.
 */
using System.Collections.Generic;
using CalnoTia.Objetos.VisorCFDI;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;

namespace ObleNo.Contracts;

public sealed class FiscalPreCloseApiData
{
    /// <summary>
    /// The three lists here share one element type, oVisorCfdiCancelados, and differ only by name.
    /// </summary>
    public List<oVisorCfdiCancelados> lstDescargasPendientes { get; set; } = new();
    public List<oVisorCfdiCancelados> lstEstatusVigentes { get; set; } = new();
    public List<oVisorCfdiCancelados> lstEstatusCancelados { get; set; } = new();

    public List<oVisorDuplicadosAcum> lstVisorDuplicadosAcum { get; set; } = new();
    public List<oVisorDuplicadosAcumD> VisorDuplicadosAcumD { get; set; } = new();

    public List<olstVisorSATNominas> lstVisorSATNominas { get; set; } = new();

    /// <summary>
    /// Five Prov lists: two hold oVisorEfosAcum, one holds oVisorEfosAcumD and two hold
    /// oVisorEfosD.
    /// </summary>
    public List<oVisorEfosAcum> lstEfosAcumProv { get; set; } = new();
    public List<oVisorEfosAcum> lstEfosAcumDiarioProv { get; set; } = new();
    public List<oVisorEfosAcumD> lstEfosAcumDetalleProv { get; set; } = new();
    public List<oVisorEfosD> lstEfosAcumDProv { get; set; } = new();
    public List<oVisorEfosD> lstEfosAcumDiarioDProv { get; set; } = new();

    /// <summary>
    /// The Cte lists repeat the Prov layout above, with the same five element types in the same
    /// order.
    /// </summary>
    public List<oVisorEfosAcum> lstEfosAcumCte { get; set; } = new();
    public List<oVisorEfosAcum> lstEfosAcumDiarioCte { get; set; } = new();
    public List<oVisorEfosAcumD> lstEfosAcumDetalleCte { get; set; } = new();
    public List<oVisorEfosD> lstEfosAcumDCte { get; set; } = new();
    public List<oVisorEfosD> lstEfosAcumDiarioDCte { get; set; } = new();

    /// <summary>
    /// Both lists share the element type oVisorCFDINoConformesGuiaSATR and are split only by the
    /// Emitidos and Recibidos suffix.
    /// </summary>
    public List<oVisorCFDINoConformesGuiaSATR> lstNoConformesGuiaSATREmitidos { get; set; } = new();
    public List<oVisorCFDINoConformesGuiaSATR> lstNoConformesGuiaSATRRecibidos { get; set; } = new();

    /// <summary>
    /// These four Emitidos lists are mirrored by the four Recibidos lists below, with the same
    /// element types in the same order.
    /// </summary>
    public List<olstVisorSATInresosPPDR> lstVisorSATInresosPPDREmitidos { get; set; } = new();
    public List<olstVisorSATInresosPPDTipoR> lstVisorSATInresosPPDTipoREmitidos { get; set; } = new();
    public List<olstVisorSATInresosPPDTipoPeriodoR> lstVisorSATInresosPPDTipoPeriodoREmitidos { get; set; } = new();
    public List<olstVisorSATInresosPPDSaldosR> lstVisorSATInresosPPDSaldosREmitidos { get; set; } = new();
    public List<olstVisorSATInresosPPDR> lstVisorSATInresosPPDRRecibidos { get; set; } = new();
    public List<olstVisorSATInresosPPDTipoR> lstVisorSATInresosPPDTipoRRecibidos { get; set; } = new();
    public List<olstVisorSATInresosPPDTipoPeriodoR> lstVisorSATInresosPPDTipoPeriodoRecibidos { get; set; } = new();
    public List<olstVisorSATInresosPPDSaldosR> lstVisorSATInresosPPDSaldosRRecibidos { get; set; } = new();

    /// <summary>
    /// Pairs an oVisorCfdiImpuestosT accumulation with two detail lists; the Ret group below has
    /// only one detail list.
    /// </summary>
    public List<oVisorCfdiImpuestosT> lstAcumuladosTras { get; set; } = new();
    public List<olstVisorSATIngresosRDetalle> lstVisorSATIngresosTras { get; set; } = new();
    public List<olstVisorSATPagosRDetalle> lstVisorSATPagosTras { get; set; } = new();

    public List<oVisorCfdiImpuestosR> lstAcumuladosRet { get; set; } = new();
    public List<olstVisorSATIngresosRDetalle> lstVisorSATIngresosRet { get; set; } = new();

    /// <summary>
    /// lstVisorSATNominasColumnas uses the same element type as lstVisorSATNominas, declared near
    /// the top.
    /// </summary>
    public List<olstVisorSATNominas> lstVisorSATNominasColumnas { get; set; } = new();
    public List<olstVisorSATNominasD> lstVisorSATNominasAnalitica { get; set; } = new();
    public List<olstVisorSATNominasGrupos> lstVisorSATNominasGrupos { get; set; } = new();
}
