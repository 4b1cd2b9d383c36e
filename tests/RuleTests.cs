/*
 * Two tests. One registers handlers for three exception types on a TcErrorHandler and checks which
 * handler, if any, each thrown exception reaches. The other builds a TcControlCloseHandler from
 * recording callbacks, opens an order data session through TcOrderProcessor, calls PostClosing and
 * reads back what was recorded. Each Callback looks up the order's TOP data session at the moment
 * it is notified, so its line shows whether the session still existed at that point.
 */
using System;
using System.Collections.Generic;
using Valdano.DradaRio.CoreComponents.Interface.PersistenceInterface;
using Valdano.DradaRio.ApplicationDataSessionInfra;
using Valdano.DradaRio.Frameworkinterfaceproviders.Implementation;
using Valdano.DradaRio.Interface.AppFW.AppFWInterface;
using Valdano.DradaRio.SystemFW;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.CADCAMService;
using Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.SaveCloseHandlers;
using Xunit;

namespace LanmeVik.Tests
{
    /// <summary>The error handler's matching rules and the close handler's callbacks.</summary>
    public class RuleTests
    {
        [Fact]
        public void FirstMatchingRegistrationWins_BaseTypesCatchDerivedOnes_UnmatchedIsNotHandled()
        {
            var handled = new List<string>();
            var errorHandler = new TcErrorHandler();
            // ArgumentNullException derives from ArgumentException, and this registration comes
            // first, so it takes the null case below. The ArgumentNullException handler never
            // runs, which the expected count of 2 confirms.
            errorHandler.RegisterExceptionHandler<ArgumentException>(e => handled.Add("argument " + e.Message));
            errorHandler.RegisterExceptionHandler<ArgumentNullException>(e => handled.Add("null " + e.ParamName));
            errorHandler.RegisterExceptionHandler<InvalidOperationException>(e => handled.Add("operation " + e.Message));

            Assert.True(errorHandler.TryHandleException(new ArgumentNullException("p")));
            // ObjectDisposedException derives from InvalidOperationException, so it reaches the
            // third handler. FormatException matches none of the three, so the call returns false
            // and adds nothing to handled.
            Assert.True(errorHandler.TryHandleException(new ObjectDisposedException("o")));
            Assert.False(errorHandler.TryHandleException(new FormatException("f")));

            Assert.Equal(2, handled.Count);
            Assert.StartsWith("argument ", handled[0]);
            Assert.StartsWith("operation ", handled[1]);
        }

        private sealed class Callback : TiClosePartCallback
        {
            private readonly List<string> mTold;
            private readonly string mName;
            private readonly Guid mOrderId;

            public Callback(List<string> told, string name, Guid orderId)
            {
                mTold = told;
                mName = name;
                mOrderId = orderId;
            }

            public void NotifyPartClosed(long fabDocumentId)
            {
                // A null session means the order's data session was already gone when the callback
                // ran, and the line records "after". Otherwise it records "before".
                var session = TcComponentRegistry.Instance.GetRegisteredComponent<TiDataSessionManager>()
                    .GetDataSession(mOrderId, TeTechnologyContext.TOP);
                mTold.Add(mName + " " + fabDocumentId + (session == null ? " after" : " before"));
            }
        }

        [Fact]
        public void CloseCallbacksAreAddedOnce_AndToldInOrderAfterTheHostClosed()
        {
            // Created only for its constructor's effects; the instance is not kept.
            new TcFrameworkInterfaceprovider();
            var orderId = Guid.NewGuid();
            var told = new List<string>();
            var first = new Callback(told, "first", orderId);
            var second = new Callback(told, "second", orderId);
            var closeHandler = new TcControlCloseHandler(new[] { first });
            // first is already held from the constructor and second is passed twice. The expected
            // output tells each callback once, in the order first then second, so duplicates are
            // dropped and the order of first addition is kept.
            closeHandler.AddClosePartCallback(new[] { second, first, second });
            new TcOrderProcessor(null, null, closeHandler).CreateOrderDataSessionOnUIThread(new TcOrderInfo(orderId), 1001, "Bracket");

            closeHandler.PostClosing(orderId, 1001);

            Assert.Equal(new[] { "first 1001 after", "second 1001 after" }, told);
        }
    }
}
