/*
 * Runs scheduled and manual WS SAT request work for the session's selected taxpayer, using a
 * configuration loaded per device and taxpayer from IWsSatAutomationStore. A background loop wakes
 * every 15 seconds. It creates new requests on the enabled weekdays at the configured hour, then
 * refreshes or downloads pending requests at the tracking interval. Every create, process,
 * generate or track run goes through one single-slot semaphore, and a second attempt fails at once
 * instead of waiting. The configuration and the status snapshot are shared under one lock, and
 * each change raises Changed. StartAsync loads the context and starts the loop, session changes
 * trigger a reload, and DisposeAsync stops everything.
 */
using System.Text.Json;
using ObleNo.Application.Access;
using ObleNo.Application.Notifications;
using CalnoTia.Objetos.Licencias;
namespace ObleNo.Application.Downloads;
public sealed class WsSatAutomationCoordinator:IAsyncDisposable
{
    private readonly WsSatService service;
    private readonly IWsSatAutomationStore store;
    private readonly DesktopSession session;
    private readonly OperationalAlertPublisher alerts;
    /// <summary>
    /// Single slot taken with a zero wait, so a concurrent run gets a WorkflowException instead of
    /// queueing behind the current one.
    /// </summary>
    private readonly SemaphoreSlim execution=new(1,1);
    /// <summary>
    /// Cancelled on disposal; it ends the scheduler loop and, through the linked token, any run in
    /// progress.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Guards configuration, snapshot, activeExecution, loadedTaxpayerId and the scheduler
    /// assignment; Notify is always raised after the lock is released.
    /// </summary>
    private readonly object sync=new();
    /// <summary>
    /// Linked source of the run in progress, so CancelActive can stop it; null while idle.
    /// </summary>
    private CancellationTokenSource? activeExecution;
    private Task? scheduler;
    private oUsuarioContribuyenteDescargaWsSAT? configuration;
    /// <summary>
    /// Taxpayer id the current state was loaded for, with 0 meaning none; ReloadContextAsync uses
    /// it to skip reloading the same taxpayer.
    /// </summary>
    private int loadedTaxpayerId;
    /// <summary>
    /// Immutable record that is replaced whole with `with`, so readers always get one consistent
    /// view.
    /// </summary>
    private WsSatAutomationSnapshot snapshot=new("Sin configurar","Configura la automatización WS SAT.",false,null,null,0,0,Array.Empty<WsSatAutomationHistory>());
    public event Action? Changed;
    public oUsuarioContribuyenteDescargaWsSAT? Configuration
    {
        // Returns a copy, so callers and runs can change their object without touching the shared
        // one outside the lock.
        get{lock(sync)return configuration is null?null:Clone(configuration);}
    }

    public WsSatAutomationSnapshot Snapshot
    {
        get{lock(sync)return snapshot;}
    }

    public bool IsRunning=>Snapshot.IsRunning;
    public WsSatAutomationCoordinator(WsSatService service,IWsSatAutomationStore store,DesktopSession session,OperationalAlertPublisher alerts)
    {
        this.service=service;this.store=store;this.session=session;this.alerts=alerts;
        // Each session change triggers a reload; DisposeAsync removes this handler.
        session.Changed+=SessionChanged;
    }

    public async Task StartAsync(CancellationToken ct=default)
    {
        // The context is loaded first, so the first tick already sees this taxpayer's
        // configuration.
        await ReloadContextAsync(ct);
        lock(sync)
        {
            // Repeated calls start only one loop. CancellationToken.None makes sure the task
            // starts, and the loop itself stops through the lifetime token.
            scheduler??=Task.Run(()=>SchedulerLoopAsync(lifetime.Token),CancellationToken.None);
        }
    }

    /// <summary>
    /// Checks the license and the taxpayer, then validates. The stored identity fields are taken
    /// from the session, not from the value passed in, and the schedule starts from now.
    /// </summary>
    public async Task SaveAsync(oUsuarioContribuyenteDescargaWsSAT value,CancellationToken ct)
    {
        var taxpayer=RequireTaxpayer();
        Validate(value);
        var saved=Clone(value);
        saved.UsuarioContribuyenteID=taxpayer.Id;
        saved.MAC=session.DeviceId;
        saved.RFCContribuyente=taxpayer.Rfc.Trim().ToUpperInvariant();
        // Example: hour 08:00 with only Monday enabled, saved Monday at 09:00. Today's 08:00 is
        // not after now, so the result is the next Monday at 08:00. Validate has already made sure
        // some day is enabled.
        saved.ProximaGeneracion=saved.Activo?NextGeneration(saved,DateTime.Now):null;
        saved.ProximoSeguimiento=saved.Activo?DateTime.Now.AddMinutes(saved.IntervaloSeguimientoMinutos):null;
        await store.SaveAsync(saved,ct);
        lock(sync)
        {
            configuration=saved;
            snapshot=snapshot with{Status=saved.Activo?"Esperando":"Pausado",Message=saved.Activo?"Automatización WS SAT configurada.":"Automatización WS SAT desactivada.",NextGeneration=saved.ProximaGeneracion,NextTracking=saved.ProximoSeguimiento};
        }
        Notify();
    }

    /// <summary>
    /// Each manual create or process counts as one item and still takes the exclusive slot.
    /// </summary>
    public Task CreateManualAsync(WsSatNewRequest request,CancellationToken ct)=>ExecuteExclusiveAsync(async token=>{await service.CreateAsync(request,token);return 1;},"Creando solicitud WS SAT",ct);
    public Task ProcessManualAsync(WsSatRequestRow row,CancellationToken ct)=>ExecuteExclusiveAsync(async token=>{await service.ProcessAsync(row,token);return 1;},"Procesando solicitud WS SAT",ct);
    public async Task RunNowAsync(CancellationToken ct)
    {
        var config=Configuration??throw new WorkflowException("Guarda primero la configuración WS SAT.");
        Validate(config);
        // Generation and tracking share one slot, so the scheduler cannot slip a run between them.
        await ExecuteExclusiveAsync(async token=>{
            var generated=await GenerateAsync(config,token);
            var processed=await TrackAsync(config,token);
            AddHistory("Ciclo manual",$"{generated:N0} solicitudes creadas y {processed:N0} solicitudes procesadas.",generated+processed);
            return generated+processed;
        },"Ejecutando ciclo WS SAT",ct);
    }
    /// <summary>
    /// Cancels only the current run; the scheduler keeps ticking.
    /// </summary>
    public void CancelActive(){lock(sync)activeExecution?.Cancel();}
    private async Task SchedulerLoopAsync(CancellationToken ct)
    {
        // Once ct is cancelled, WaitForNextTickAsync throws outside the try. The exception leaves
        // the loop and DisposeAsync absorbs it.
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(15));
        while(await timer.WaitForNextTickAsync(ct))
        {
            try
            {
                var current=Configuration;
                // Skips the tick when the license lacks cloud privileges, nothing is configured,
                // automation is paused, or another run holds the slot.
                if(!session.HasCloudPrivileges||current is null||!current.Activo||IsRunning)continue;
                // A missing next time counts as due right away.
                if(current.ProximaGeneracion is null||current.ProximaGeneracion<=DateTime.Now)
                {
                    await ExecuteExclusiveAsync(token=>GenerateAsync(current,token),"Generando solicitudes WS SAT",ct);
                    // Re-reads the configuration so tracking sees the times the generation just
                    // persisted, including a tracking time it may have set to now.
                    current=Configuration??current;
                }
                if(current.ProximoSeguimiento is null||current.ProximoSeguimiento<=DateTime.Now)
                    await ExecuteExclusiveAsync(token=>TrackAsync(current,token),"Consultando y descargando solicitudes WS SAT",ct);
            }
            catch(OperationCanceledException)when(ct.IsCancellationRequested){return;}
            catch(OperationCanceledException)
            {
                // A cancelled run waits for its next turn instead of starting again on the next tick.
                lock(sync)
                {
                    // These times change only in memory and are not saved to the store. The
                    // interval is clamped to the range Validate enforces.
                    if(configuration is not null&&configuration.Activo){configuration.ProximaGeneracion=NextGeneration(configuration,DateTime.Now);configuration.ProximoSeguimiento=DateTime.Now.AddMinutes(Math.Clamp(configuration.IntervaloSeguimientoMinutos,5,1440));}
                    snapshot=snapshot with{Message="Automatización WS SAT cancelada.",NextGeneration=configuration?.ProximaGeneracion,NextTracking=configuration?.ProximoSeguimiento};
                }
                Notify();
            }
            catch(Exception ex)
            {
                // Only WorkflowException text reaches the user. Any other exception gets generic
                // text, and its raw message goes only into the alert payload.
                var message=ex is WorkflowException?ex.Message:"La automatización WS SAT no pudo ejecutarse.";
                // The finally in ExecuteExclusiveAsync has already run, so this Error status
                // stays. No times are advanced here, so a step that is due is tried again on a
                // later tick.
                SetIdle("Error",message);
                await alerts.TryPublishAsync("WS_SAT_AUTOMATIZACION_ERROR","CRITICAL","Descarga XML WS SAT","Error en automatización WS SAT",message,"/descargas/ws-sat","ws-sat-automatizacion-error",new{error=ex.Message},ct);
            }
        }
    }

    /// <summary>
    /// Creates one request per enabled direction, each covering whole days from 00:00:00 to
    /// 23:59:59. If one direction fails, the loop stops: requests already created stay created, and
    /// no times, history or alert are written.
    /// </summary>
    private async Task<int> GenerateAsync(oUsuarioContribuyenteDescargaWsSAT config,CancellationToken ct)
    {
        var(from,to)=ResolveRange(config,DateTime.Today);
        var directions=Directions(config).ToArray();
        for(var index=0;index<directions.Length;index++)
        {
            var direction=directions[index];
            // Progress is counted from 1. For example, with both directions enabled it shows 1/2
            // and then 2/2.
            SetProgress($"Creando solicitud {config.TipoConsulta} · {direction}",index+1,directions.Length);
            try
            {
                await service.CreateAsync(new WsSatNewRequest(
                    direction,
                    from,TimeSpan.Zero,
                    to,new TimeSpan(23,59,59),
                    "",
                    config.TipoComprobante,
                    config.EstadoComprobante,
                    config.TipoConsulta),ct);
            }
            catch(WorkflowException ex){throw new WorkflowException($"No se pudo crear la solicitud programada de {direction}: {ex.Message}");}
        }
        var now=DateTime.Now;
        config.UltimaGeneracion=now;
        // The extra second moves the basis past a slot less than a second away. For example, with
        // hour 08:00 and now 07:59:59.5, the basis 08:00:00.5 skips today's 08:00.
        config.ProximaGeneracion=config.Activo?NextGeneration(config,now.AddSeconds(1)):null;
        // After the first generation, tracking becomes due at once; a tracking time already set is
        // kept.
        if(config.Activo)config.ProximoSeguimiento??=now;
        await PersistRuntimeAsync(config,ct);
        AddHistory("Generación",$"{directions.Length:N0} solicitudes {config.TipoConsulta} creadas para {from:dd/MM/yyyy}–{to:dd/MM/yyyy}.",directions.Length);
        await alerts.TryPublishAsync("WS_SAT_AUTOMATIZACION_GENERACION","INFO","Descarga XML WS SAT","Solicitudes WS SAT generadas",$"Se crearon {directions.Length:N0} solicitudes programadas de tipo {config.TipoConsulta}.","/descargas/ws-sat","ws-sat-generacion:"+config.RFCContribuyente,new{desde=from,hasta=to,cantidad=directions.Length,tipoConsulta=config.TipoConsulta},ct);
        return directions.Length;
    }
    /// <summary>
    /// Processes, in list order, every loaded row that can still be refreshed or downloaded and
    /// matches the query type and the enabled directions. A failing row stops the loop, and its
    /// message names the request id, or the local id when the request id is blank.
    /// </summary>
    private async Task<int> TrackAsync(oUsuarioContribuyenteDescargaWsSAT config,CancellationToken ct)
    {
        var loaded=await service.LoadAsync(ct);
        var rows=loaded.Where(x=>(x.CanRefresh||x.CanDownload)&&x.MatchesAutomation(config.TipoConsulta,config.GenerarEmitidos,config.GenerarRecibidos)).ToArray();
        for(var index=0;index<rows.Length;index++)
        {
            var row=rows[index];
            SetProgress(row.CanDownload?$"Descargando {config.TipoConsulta} · {row.Direction}":$"Actualizando {config.TipoConsulta} · {row.Direction}",index+1,rows.Length);
            try{await service.ProcessAsync(row,ct);}
            catch(WorkflowException ex){var number=string.IsNullOrWhiteSpace(row.IdSolicitud)?$"local #{row.Id}":row.IdSolicitud;throw new WorkflowException($"Falló el seguimiento de la solicitud {number} ({row.Direction}): {ex.Message}");}
        }
        // Loads again after processing to count what is still pending.
        loaded=await service.LoadAsync(ct);
        var remaining=loaded.Count(x=>(x.CanRefresh||x.CanDownload)&&x.MatchesAutomation(config.TipoConsulta,config.GenerarEmitidos,config.GenerarRecibidos));
        var now=DateTime.Now;
        config.UltimoSeguimiento=now;
        config.ProximoSeguimiento=config.Activo?now.AddMinutes(Math.Clamp(config.IntervaloSeguimientoMinutos,5,1440)):null;
        await PersistRuntimeAsync(config,ct);
        AddHistory("Seguimiento",$"{rows.Length:N0} solicitudes {config.TipoConsulta} procesadas; {remaining:N0} continúan pendientes.",rows.Length);
        // The alert is sent only when something was processed. It is SUCCESS when nothing remains
        // pending, otherwise INFO.
        if(rows.Length>0)await alerts.TryPublishAsync("WS_SAT_AUTOMATIZACION_SEGUIMIENTO",remaining==0?"SUCCESS":"INFO","Descarga XML WS SAT","Seguimiento WS SAT concluido",$"Se procesaron {rows.Length:N0} solicitudes {config.TipoConsulta} y permanecen {remaining:N0} pendientes.","/descargas/ws-sat","ws-sat-seguimiento:"+config.RFCContribuyente,new{procesadas=rows.Length,pendientes=remaining,tipoConsulta=config.TipoConsulta},ct);
        return rows.Length;
    }

    /// <summary>
    /// The linked token cancels when either the caller or disposal cancels. The finally restores
    /// the idle state even when the operation fails, but it leaves the last message in place.
    /// </summary>
    private async Task<T> ExecuteExclusiveAsync<T>(Func<CancellationToken,Task<T>> operation,string label,CancellationToken ct)
    {
        if(!await execution.WaitAsync(0,ct))throw new WorkflowException("Ya existe una operación WS SAT en proceso.");
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);
        lock(sync){activeExecution=linked;snapshot=snapshot with{Status="Ejecutando",Message=label,IsRunning=true,Current=0,Total=0};}
        Notify();
        try{return await operation(linked.Token);}
        finally
        {
            lock(sync)
            {
                activeExecution=null;
                snapshot=snapshot with{IsRunning=false,Status=configuration?.Activo==true?"Esperando":"Pausado",Current=0,Total=0};
            }
            // The slot is released before Notify, so a handler that reacts to the change can start
            // the next run.
            execution.Release();
            Notify();
        }
    }
    private async Task PersistRuntimeAsync(oUsuarioContribuyenteDescargaWsSAT config,CancellationToken ct)
    {
        // Settings saved while the run went on are kept; the run adds only its own times.
        oUsuarioContribuyenteDescargaWsSAT latest;
        // The stored configuration is used only when it still belongs to the same taxpayer;
        // otherwise the run's own object is saved.
        lock(sync)latest=configuration is not null&&configuration.UsuarioContribuyenteID==config.UsuarioContribuyenteID?Clone(configuration):config;
        latest.UltimaGeneracion=config.UltimaGeneracion;latest.UltimoSeguimiento=config.UltimoSeguimiento;
        // Next times are cleared when the latest settings are paused, even if the run computed new
        // ones.
        latest.ProximaGeneracion=latest.Activo?config.ProximaGeneracion:null;latest.ProximoSeguimiento=latest.Activo?config.ProximoSeguimiento:null;
        await store.SaveAsync(latest,ct);
        lock(sync)
        {
            // A fresh copy is stored, so the object that was saved and the shared one are
            // separate.
            configuration=Clone(latest);
            snapshot=snapshot with{NextGeneration=latest.ProximaGeneracion,NextTracking=latest.ProximoSeguimiento};
        }
        Notify();
    }

    private async Task ReloadContextAsync(CancellationToken ct)
    {
        var taxpayer=session.SelectedTaxpayer;
        if(!session.IsAuthenticated||taxpayer is null)
        {
            // History is kept across this reset, but it is cleared further down when a taxpayer's
            // configuration is loaded.
            lock(sync){loadedTaxpayerId=0;configuration=null;snapshot=new("Sin contribuyente","Selecciona un contribuyente.",false,null,null,0,0,snapshot.History);}
            Notify();
            return;
        }
        if(!session.HasCloudPrivileges)
        {
            lock(sync){loadedTaxpayerId=taxpayer.Id;configuration=null;snapshot=new("Disponible con Cloud","La automatización WS SAT requiere una licencia Cloud o Demo.",false,null,null,0,0,snapshot.History);}
            Notify();
            return;
        }
        // Returns early when loadedTaxpayerId already names this taxpayer, so repeated session
        // changes do not reload it.
        if(loadedTaxpayerId==taxpayer.Id)return;
        var loaded=await store.LoadAsync(session.DeviceId,taxpayer.Rfc,taxpayer.Id,ct)??new oUsuarioContribuyenteDescargaWsSAT{UsuarioContribuyenteID=taxpayer.Id,MAC=session.DeviceId,RFCContribuyente=taxpayer.Rfc.Trim().ToUpperInvariant()};
        // Only missing times are filled in. Stored times already in the past make those steps due
        // on the next tick.
        if(loaded.Activo)
        {
            loaded.ProximaGeneracion??=NextGeneration(loaded,DateTime.Now);
            loaded.ProximoSeguimiento??=DateTime.Now.AddMinutes(loaded.IntervaloSeguimientoMinutos);
        }
        lock(sync)
        {
            loadedTaxpayerId=taxpayer.Id;
            configuration=Clone(loaded);
            snapshot=new(loaded.Activo?"Esperando":"Pausado",loaded.Activo?"Configuración WS SAT cargada.":"Automatización WS SAT desactivada.",false,loaded.ProximaGeneracion,loaded.ProximoSeguimiento,0,0,Array.Empty<WsSatAutomationHistory>());
        }
        Notify();
    }
    /// <summary>
    /// The task is discarded. ReloadContextSafeAsync absorbs only the cancellation caused by
    /// disposal.
    /// </summary>
    private void SessionChanged(){_=ReloadContextSafeAsync();}
    private async Task ReloadContextSafeAsync(){try{await ReloadContextAsync(lifetime.Token);}catch(OperationCanceledException){}}
    private Taxpayer RequireTaxpayer()
    {
        LicenseAccessPolicy.RequireCloud(session,"Automatización WS SAT");
        return session.SelectedTaxpayer??throw new WorkflowException("Selecciona un contribuyente.");
    }

    /// <summary>
    /// Yields Emitidos before Recibidos, and nothing when neither is enabled; Validate relies on
    /// that empty case.
    /// </summary>
    private static IEnumerable<string> Directions(oUsuarioContribuyenteDescargaWsSAT value)
    {
        if(value.GenerarEmitidos)yield return "Emitidos";
        if(value.GenerarRecibidos)yield return "Recibidos";
    }

    /// <summary>
    /// Example: MesActual on the 17th gives the 1st through the 17th. Personalizado keeps only the
    /// date parts. Any other mode, DiaActual included, gives just today.
    /// </summary>
    private static(DateTime From,DateTime To)ResolveRange(oUsuarioContribuyenteDescargaWsSAT value,DateTime today)=>value.ModoRango switch
    {
        "MesActual"=>(new DateTime(today.Year,today.Month,1),today),
        "Personalizado"=>(value.FechaDesde.Date,value.FechaHasta.Date),
        _=>(today.Date,today.Date)
    };
    /// <summary>
    /// Looks at eight dates, today plus the next seven, and returns the first enabled day whose
    /// time is strictly after basis. The eighth date covers the same weekday a week later when
    /// today's hour has already passed. It throws only when no day is enabled.
    /// </summary>
    private static DateTime NextGeneration(oUsuarioContribuyenteDescargaWsSAT value,DateTime basis)
    {
        for(var offset=0;offset<=7;offset++)
        {
            var date=basis.Date.AddDays(offset);
            var moment=date.Add(value.HoraGeneracion);
            if(moment>basis&&IsEnabledDay(value,moment.DayOfWeek))return moment;
        }
        throw new WorkflowException("Selecciona al menos un día para generar solicitudes WS SAT.");
    }
    private static bool IsEnabledDay(oUsuarioContribuyenteDescargaWsSAT value,DayOfWeek day)=>day switch
    {
        DayOfWeek.Monday=>value.Lunes,
        DayOfWeek.Tuesday=>value.Martes,
        DayOfWeek.Wednesday=>value.Miercoles,
        DayOfWeek.Thursday=>value.Jueves,
        DayOfWeek.Friday=>value.Viernes,
        DayOfWeek.Saturday=>value.Sabado,
        DayOfWeek.Sunday=>value.Domingo,
        _=>false
    };
    /// <summary>
    /// The rules are checked in order, and the first failure's message is thrown. The interval
    /// bounds 5 to 1440 match the clamps used when rescheduling.
    /// </summary>
    private static void Validate(oUsuarioContribuyenteDescargaWsSAT value)
    {
        if(!Directions(value).Any())throw new WorkflowException("Selecciona Emitidos, Recibidos o ambos.");
        if(!value.Lunes&&!value.Martes&&!value.Miercoles&&!value.Jueves&&!value.Viernes&&!value.Sabado&&!value.Domingo)throw new WorkflowException("Selecciona al menos un día de generación.");
        if(value.IntervaloSeguimientoMinutos is<5 or>1440)throw new WorkflowException("El intervalo de seguimiento debe estar entre 5 y 1440 minutos.");
        if(value.ModoRango is not("DiaActual"or"MesActual"or"Personalizado"))throw new WorkflowException("Selecciona un rango válido.");
        if(value.ModoRango=="Personalizado"&&value.FechaDesde.Date>value.FechaHasta.Date)throw new WorkflowException("La fecha inicial debe ser anterior o igual a la fecha final.");
        if(value.TipoConsulta is not("CFDI"or"Metadata"))throw new WorkflowException("Selecciona CFDI o Metadata.");
    }
    private void SetProgress(string message,int current,int total){lock(sync)snapshot=snapshot with{Message=message,Current=current,Total=total};Notify();}
    /// <summary>
    /// The newest entry goes first, and only the eight most recent are kept.
    /// </summary>
    private void AddHistory(string action,string message,int processed){lock(sync)snapshot=snapshot with{Message=message,History=snapshot.History.Prepend(new WsSatAutomationHistory(DateTime.Now,action,message,processed)).Take(8).ToArray()};Notify();}
    private void SetIdle(string status,string message){lock(sync)snapshot=snapshot with{Status=status,Message=message,IsRunning=false,Current=0,Total=0};Notify();}
    private void Notify()=>Changed?.Invoke();
    /// <summary>
    /// Copies every property listed into a new instance, so runs and callers never share the stored
    /// object.
    /// </summary>
    private static oUsuarioContribuyenteDescargaWsSAT Clone(oUsuarioContribuyenteDescargaWsSAT x)=>new()
    {
        ID=x.ID,UsuarioContribuyenteID=x.UsuarioContribuyenteID,MAC=x.MAC,RFCContribuyente=x.RFCContribuyente,
        Activo=x.Activo,Lunes=x.Lunes,Martes=x.Martes,Miercoles=x.Miercoles,Jueves=x.Jueves,Viernes=x.Viernes,
        Sabado=x.Sabado,Domingo=x.Domingo,HoraGeneracion=x.HoraGeneracion,IntervaloSeguimientoMinutos=x.IntervaloSeguimientoMinutos,
        GenerarEmitidos=x.GenerarEmitidos,GenerarRecibidos=x.GenerarRecibidos,ModoRango=x.ModoRango,FechaDesde=x.FechaDesde,
        FechaHasta=x.FechaHasta,TipoComprobante=x.TipoComprobante,EstadoComprobante=x.EstadoComprobante,TipoConsulta=x.TipoConsulta,
        UltimaGeneracion=x.UltimaGeneracion,ProximaGeneracion=x.ProximaGeneracion,UltimoSeguimiento=x.UltimoSeguimiento,
        ProximoSeguimiento=x.ProximoSeguimiento
    };
    /// <summary>
    /// Unsubscribes first so no reload starts during shutdown. It cancels the loop and any run,
    /// then waits for the loop to finish before disposing the sources the loop uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        session.Changed-=SessionChanged;
        lifetime.Cancel();
        CancelActive();
        if(scheduler is not null)
        {
            try{await scheduler;}catch(OperationCanceledException){}
        }
        lifetime.Dispose();execution.Dispose();
    }
}
