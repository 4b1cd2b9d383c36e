/*
 * Supplies the bend task list for a ttng document: the base task creator, given a bend task
 * converter, returns tasks for the names listed in GetSupportedTasks, while GetLoadDataTask builds
 * a separate task that hands an already initialized data loader to the load-bend-data step. The
 * bend input processor adds the load task first, and only when the document has work results.
 */
using System;
using System.Collections.Generic;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.Common.TtngReadWriteInterface;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Helper;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.ProcessDataModel;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    /// <summary>
    /// <see cref="TcBendTaskCreator"/> class provides the corresponding working tasks of a given ttng file, which can then be invoked
    /// by operation layer later to create teh document.
    /// </summary>
	internal sealed class TcBendTaskCreator : TcTaskCreator
	{        
	    public TcBendTaskCreator(TiTtngDocument ttngDocument) : 
            base(ttngDocument, new TcBendTaskConverter())
	    {
	    }

	    public TsWorkTask GetLoadDataTask(TcDataLoaderBase dataLoader, Guid token)
	    {
	        var taskId = new TcTaskTypeIdentification(BendTaskNames.LoadBendData);
	        // The PDM object list starts empty; the loader and the token, which the processor
	        // passes as the order id, are what the load task carries.
	        var param = new TcLoadDataTaskParam(new List<TcPDMObject>(),dataLoader,token);            
	        return new TsWorkTask { TaskId = taskId, TaskParam = param, TaskToken = new TcTaskToken(true) };
	    }

	    protected override IEnumerable<string> GetSupportedTasks()
	    {
	        // The two revision entries are plain strings, not BendTaskNames constants, so a rename
	        // of those tasks must be matched here by hand.
	        return new[]
	        {
	            BendTaskNames.AlternativeEmpty, BendTaskNames.AlternativeCalculation,
	            BendTaskNames.Machine, BendTaskNames.AlternativeName, BendTaskNames.SetToolList,
	            "Change_Alternative_Compatible_Revision",
	            "Reset_Alternative_Compatible_Revision"
	        };
	    }
	}
}
