/*
 * Defines the request and reply shapes for generating and updating DIOT data, retrieving documents
 * and requesting a fiscal pre-close; none of the types carries behaviour. The requests are
 * positional records, so their values are fixed at construction, while DiotRow and DocumentReply
 * are mutable classes filled property by property. A DiotUpdateRequest carries DiotRow objects in
 * its Lst list, which is the only link between the types.
 */
using System;
using System.Collections.Generic;

namespace ObleNo.Contracts;

/// <summary>
/// Generación/recalculo de DIOT.
/// </summary>
public sealed record DiotGenerateRequest(
    string Mac,
    string RfcContribuyente,
    int Ejercicio,
    int Periodo,
    int Regenerar
);

/// <summary>
/// Actualiza la DIOT generada.
/// </summary>
public sealed record DiotUpdateRequest(
    string Mac,
    string RfcContribuyente,
    int Ejercicio,
    int Periodo,
    List<DiotRow> Lst
);

/// <summary>
/// Fila DIOT.
/// </summary>
public sealed class DiotRow
{
    /// <summary>
    /// Plain ints with no range checks, so a row built without them has Ejercicio and Periodo of 0.
    /// </summary>
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }

    /// <summary>
    /// This year and period pair, and the payment pair below, are set independently of Ejercicio
    /// and Periodo; nothing here keeps the three pairs consistent.
    /// </summary>
    public int EjercicioCFDI { get; set; }
    public int PeriodoCFDI { get; set; }

    public int EjercicioPago { get; set; }
    public int PeriodoPago { get; set; }

    /// <summary>
    /// An int rather than a bool, so it can hold any integer, and it is 0 unless set.
    /// </summary>
    public int FranjaFronteriza { get; set; }

    /// <summary>
    /// A row built without setting it carries DateTime.MinValue rather than a real date, so readers
    /// can test for that value.
    /// </summary>
    public DateTime FechaProcesamiento { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Every string property in the class starts as "" instead of null, so a newly built row can be
    /// read without null checks unless null is assigned.
    /// </summary>
    public string UUID { get; set; } = "";

    /// <summary>
    /// Like every decimal amount below, it defaults to 0 with no validation, so 0 cannot be told
    /// apart from a value that was never filled.
    /// </summary>
    public decimal TipoCambio { get; set; }
    public string TipoDeComprobante { get; set; } = "";
    public string EmisorRFC { get; set; } = "";
    public string EmisorNombre { get; set; } = "";
    public string EmisorRegimenFiscal { get; set; } = "";
    public string Moneda { get; set; } = "";
    public string CategoriaRiesgoFiscal { get; set; } = "";
    public string RiesgoFiscal { get; set; } = "";

    // VA
    public decimal VA_ActosPagadosFronteraNorte { get; set; }
    public decimal VA_DevDescBonFronteraNorte { get; set; }
    public decimal VA_ActosPagadosFronteraSur { get; set; }
    public decimal VA_DevDescBonFronteraSur { get; set; }
    public decimal VA_Base16 { get; set; }
    public decimal VA_DevDescBon16 { get; set; }
    public decimal VA_Import16 { get; set; }
    public decimal VA_DevDescBonImpor16 { get; set; }
    public decimal VA_ImporIntang16 { get; set; }
    public decimal VA_DevDescBonImporIntang16 { get; set; }

    // SA
    public decimal SA_FronteraNorte8 { get; set; }
    /// <summary>
    /// Each Proporcion field is stored on its own; nothing in this class derives it from the
    /// neighbouring amount.
    /// </summary>
    public decimal SA_FronteraNorteProporcion8 { get; set; }
    public decimal SA_FonteraSur8 { get; set; }
    public decimal SA_FonteraSurProporcion8 { get; set; }
    public decimal SA_IVA16 { get; set; }
    public decimal SA_IVAProporcion16 { get; set; }
    public decimal SA_IVAImportTang16 { get; set; }
    public decimal SA_IVAImportTangProporcion16 { get; set; }
    public decimal SA_IVAImportIntang16 { get; set; }
    public decimal SA_IVAImportIntangProporcion16 { get; set; }

    // NA
    public decimal NA_ProporcionFronteraNorte { get; set; }
    public decimal NA_NocumpleRequisitosFronteraNorte { get; set; }
    public decimal NA_PorActExentasActFronteraNorte { get; set; }
    public decimal NA_PorActNoObjetoFronteraNorte { get; set; }
    public decimal NA_ProporcionFronteraSur { get; set; }
    public decimal NA_NoCumpleRequisitosFronteraSur { get; set; }
    public decimal NA_PorActExentasActFronteraSur { get; set; }
    public decimal NA_PorActNoObjetoFronteraSur { get; set; }
    /// <summary>
    /// The accented letters are part of the identifier, so any code or serialized name that refers
    /// to this property must match them exactly.
    /// </summary>
    public decimal NA_Proporción16 { get; set; }
    public decimal NA_NoCumpleRequisitos16 { get; set; }
    public decimal NA_PorActExentasActPag16 { get; set; }
    public decimal NA_ActNoObjetoActPag16 { get; set; }
    public decimal NA_ProporciónActImportacionADUANATang16 { get; set; }
    public decimal NA_NoCumpleRequisitosImportaciónADUANATang16 { get; set; }
    public decimal NA_ActExentasImportaciónADUANATang16 { get; set; }
    public decimal NA_ActNoObjetoImportacionADUANATangs16 { get; set; }
    public decimal NA_ProporcionActImportBienesIntang16 { get; set; }
    public decimal NA_NoCumpleRequisitoActImportacionBienesIntang16 { get; set; }
    public decimal NA_ActExentasActImportBienesIntang16 { get; set; }
    public decimal NA_NoObjetoActImportBienesIntang16 { get; set; }

    // DA
    public decimal DA_IVARetenido { get; set; }
    public decimal DA_ACTImportExentos { get; set; }
    public decimal DA_Exentos { get; set; }
    public decimal DA_Base0 { get; set; }
    public decimal DA_NoObjetoNacional { get; set; }
    public decimal DA_NoObjetoSinEstablecNacional { get; set; }

    public string DT_TipoTercero { get; set; } = "";
    public string DT_TipoOperacion { get; set; } = "";
    public string DT_RFC { get; set; } = "";
    public string DT_IdFiscal { get; set; } = "";
    public string DT_NombreExtranjero { get; set; } = "";
    public string DT_Pais { get; set; } = "";
    public string DT_LugarJurisdiccionFiscal { get; set; } = "";
    /// <summary>
    /// Unlike the other DA_ members, which are decimal amounts, this one is a string.
    /// </summary>
    public string DA_EfectosFiscales { get; set; } = "";
}

// --- Document retrieval contracts ---

public sealed record DocumentRequest(
    string MAC,
    string RfcContribuyente,
    string Portal,
    string Consulta,
    int Ejercicio,
    int Periodo,
    string NombreArchivo,
    string ExtArchivo
);

/// <summary>
/// A mutable class, so a handler can build the reply step by step and set ZipXml only when
/// documents exist.
/// </summary>
public sealed class DocumentReply
{
    /// <summary>
    /// An int rather than a bool, defaulting to 0; no success values are defined here.
    /// </summary>
    public int Exito { get; set; }
    public string Mensaje { get; set; } = "";
    /// <summary>ZIP con los documentos. Vacío si no se generó.</summary>
    public byte[] ZipXml { get; set; } = Array.Empty<byte>();
}

// --- Pre-close contracts ---

public sealed record FiscalPreCloseApiRequest(
    string Mac,
    string RfcContribuyente,
    int Ejercicio = 0,
    int Periodo = 0
);
