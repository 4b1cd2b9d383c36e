/*
 * Extends the base close handling so that, after a part closes, every registered callback is told
 * the closed document id, with callbacks supplied at construction and added later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.Common.Infrastructure.Collections;
using Valdano.DradaRio.ApplicationDataSessionInfra;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers
{
	public class TcControlCloseHandler : TcCloseHandler
	{
		private readonly List<TiClosePartCallback> mClosePartCallback;

		public TcControlCloseHandler(IEnumerable<TiClosePartCallback> closePartCallback)
		{
			// The callbacks are copied into the handler's own list.
			mClosePartCallback = TcEnumerableExtensions.ToList<TiClosePartCallback>(closePartCallback);
		}

		public override void PostClosing(Guid orderId, long fabDocumentId)
		{
			base.PostClosing(orderId, fabDocumentId);
			foreach (TiClosePartCallback callback in mClosePartCallback)
			{
				callback.NotifyPartClosed(fabDocumentId);
			}
		}

		public void AddClosePartCallback(IEnumerable<TiClosePartCallback> closePartCallback)
		{
			// Except yields distinct items not already registered, so duplicates and re-registered
			// callbacks are skipped.
			IEnumerable<TiClosePartCallback> callbacksToAdd = closePartCallback.Except(mClosePartCallback);
			mClosePartCallback.AddRange(callbacksToAdd);
		}
	}
}
