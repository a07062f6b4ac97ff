/*
 * Wraps each saga in a SagaForGrid for grid display, lazily, creating new wrappers every time the
 * result is enumerated.
 */
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.UI.Components.Model;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.Messaging.UI.Components.Adapters;

public static class SagaForGridAdapterExtensions
{
    public static IEnumerable<SagaForGrid> ToSagaForGrid(this IEnumerable<Saga> sagas)
    {
        return sagas.Select(saga => new SagaForGrid(saga));
    }
}
