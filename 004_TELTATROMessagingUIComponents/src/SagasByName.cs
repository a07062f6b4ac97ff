/*
 * Shows one tenant's sagas for a given saga name in a paged Syncfusion grid, and the details of a
 * row once it is selected. After rendering it loads the sagas from the repository, keeps the full
 * Saga objects in a dictionary keyed by instance ID and turns them into grid rows. Selecting a row
 * looks up its Saga in that dictionary and renders it with OneSaga under the grid. Two progress
 * columns summarise done against total tasks, one as text and one as a coloured bar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Grids;
using TELTATRO.Messaging.Core.Workflow.Repositories;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.UI.Components.Model;
using TELTATRO.Messaging.UI.Components.Adapters;

namespace TELTATRO.Messaging.UI.Components
{
    public class SagasByName : ComponentBase
    {
        [Parameter]
        public string FilterBySagaName { get; set; }

        [Parameter]
        public string TenantCode { get; set; }

        /// <summary>
        /// Rows bound to the grid; null until the first load completes.
        /// </summary>
        private List<SagaForGrid> SagasForGrid { get; set; }
        /// <summary>
        /// Grid rows are mapped back to their full saga through this dictionary, keyed by
        /// InstanceID.
        /// </summary>
        private Dictionary<Guid, Saga> RawSagas { get; set; }
        /// <summary>
        /// The saga shown in the detail area; null hides it.
        /// </summary>
        private Saga _selectedSaga = null;
        /// <summary>
        /// The saga name the current rows were loaded for, compared after each render to notice a
        /// route change.
        /// </summary>
        private string _loadedSagaName;

        [Inject]
        ISagaRepository sagaRepository { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h3");
            builder.AddContent(1, FilterBySagaName);
            builder.CloseElement();

            builder.OpenElement(2, "div");

            builder.OpenElement(3, "div");
            // Until the first load, DataSource is null and the grid shows no rows.
            builder.OpenComponent<SfGrid<SagaForGrid>>(4);
            builder.AddAttribute(5, "DataSource", SagasForGrid);
            builder.AddAttribute(6, "AllowPaging", true);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<GridEvents<SagaForGrid>>(8);
                // Row selection is wired through GridEvents placed inside the grid's child
                // content.
                gridBuilder.AddAttribute(9, "RowSelected", EventCallback.Factory.Create<RowSelectEventArgs<SagaForGrid>>(this, RowSelectHandler));
                gridBuilder.CloseComponent();

                gridBuilder.OpenComponent<GridColumns>(10);
                gridBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(columnsBuilder =>
                {
                    columnsBuilder.OpenComponent<GridColumn>(12);
                    columnsBuilder.AddAttribute(13, "Field", "DateCreated");
                    columnsBuilder.AddAttribute(14, "HeaderText", "Date");
                    // The standard 'g' format shows the date with a short time.
                    columnsBuilder.AddAttribute(15, "Format", "g");
                    columnsBuilder.AddAttribute(16, "Type", ColumnType.Date);
                    columnsBuilder.AddAttribute(17, "Width", "130");
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(18);
                    columnsBuilder.AddAttribute(19, "Field", "HangfireID");
                    columnsBuilder.AddAttribute(20, "HeaderText", "Hangfire Job ID");
                    columnsBuilder.AddAttribute(21, "Width", "120");
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(22);
                    columnsBuilder.AddAttribute(23, "Field", "TaskCount");
                    columnsBuilder.AddAttribute(24, "HeaderText", "Number of Tasks");
                    columnsBuilder.AddAttribute(25, "Width", "150");
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(26);
                    columnsBuilder.AddAttribute(27, "Field", "CurrentTaskName");
                    columnsBuilder.AddAttribute(28, "HeaderText", "Current Task");
                    columnsBuilder.AddAttribute(29, "Width", "150");
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(30);
                    // This column is bound to TaskCount, but its template prints done of total,
                    // for example 3 of 8.
                    columnsBuilder.AddAttribute(31, "Field", "TaskCount");
                    columnsBuilder.AddAttribute(32, "HeaderText", "Progress");
                    columnsBuilder.AddAttribute(33, "Width", "120");
                    columnsBuilder.AddAttribute(34, "Template", (RenderFragment<object>)(context => templateBuilder =>
                    {
                        var saga = context as SagaForGrid;
                        templateBuilder.OpenElement(35, "div");
                        templateBuilder.AddAttribute(36, "id", "label");
                        templateBuilder.AddContent(37, saga?.DoneTaskCount);
                        templateBuilder.AddContent(38, " of ");
                        templateBuilder.AddContent(39, saga?.TaskCount);
                        templateBuilder.CloseElement();
                    }));
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(40);
                    columnsBuilder.AddAttribute(41, "Field", "DoneTaskCount");
                    columnsBuilder.AddAttribute(42, "HeaderText", "");
                    columnsBuilder.AddAttribute(43, "Width", "120");
                    columnsBuilder.AddAttribute(44, "Template", (RenderFragment<object>)(context => templateBuilder =>
                    {
                        var saga = context as SagaForGrid;
                        // Integer percentage of done tasks, rounded down: 3 done of 8 gives 300 /
                        // 8 = 37. With no tasks, or no saga, it is 0, so there is no division by
                        // zero.
                        int? percentage = saga?.TaskCount > 0 ? saga.DoneTaskCount * 100 / saga.TaskCount : 0;
                        // The bar is drawn 2 points wider than the percentage, so 37% gives a 39%
                        // bar and 0% still shows a 2% sliver.
                        int? barWidth = percentage + 2;

                        // While tasks are pending, the bar is orange and labelled with the
                        // percentage, preceded by a no-break space.
                        if (saga?.PendingTaskCount > 0)
                        {
                            templateBuilder.OpenElement(45, "div");
                            templateBuilder.AddAttribute(46, "id", "myProgress");
                            templateBuilder.AddAttribute(47, "style", "width: 120px");
                            templateBuilder.OpenElement(48, "div");
                            templateBuilder.AddAttribute(49, "id", "myBar");
                            templateBuilder.AddAttribute(50, "style", "width: " + barWidth + "%; background-color: orange");
                            templateBuilder.OpenElement(51, "div");
                            templateBuilder.AddAttribute(52, "id", "label");
                            templateBuilder.AddContent(53, "\u00A0");
                            templateBuilder.AddContent(54, percentage);
                            templateBuilder.AddContent(55, "%");
                            templateBuilder.CloseElement();
                            templateBuilder.CloseElement();
                            templateBuilder.CloseElement();
                        }

                        // With nothing pending, the bar is full and green and shows done/total
                        // instead. A null saga or a negative pending count matches neither branch
                        // and leaves the cell empty.
                        if (saga?.PendingTaskCount == 0)
                        {
                            templateBuilder.OpenElement(56, "div");
                            templateBuilder.AddAttribute(57, "id", "myProgress");
                            templateBuilder.AddAttribute(58, "class", "text-center");
                            templateBuilder.AddAttribute(59, "style", "width: 120px");
                            templateBuilder.OpenElement(60, "div");
                            templateBuilder.AddAttribute(61, "id", "myBar");
                            templateBuilder.AddAttribute(62, "style", "width: 100%; background-color: green");
                            templateBuilder.OpenElement(63, "div");
                            templateBuilder.AddAttribute(64, "id", "label");
                            templateBuilder.AddAttribute(65, "style", "color: white;");
                            templateBuilder.AddContent(66, saga.DoneTaskCount);
                            templateBuilder.AddContent(67, "/");
                            templateBuilder.AddContent(68, saga.TaskCount);
                            templateBuilder.CloseElement();
                            templateBuilder.CloseElement();
                            templateBuilder.CloseElement();
                        }
                    }));
                    columnsBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "mt-3");
            // The detail area is always rendered but stays empty until a row is selected.
            if (_selectedSaga != null)
            {
                builder.OpenComponent<OneSaga>(71);
                builder.AddAttribute(72, "Saga", _selectedSaga);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Loading waits for the first render instead of initialization, so the repository is only
        /// called once the component is live, and runs again when the route gives another saga name;
        /// the explicit StateHasChanged is what makes the loaded rows appear.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

            if (firstRender || FilterBySagaName != _loadedSagaName)
            {
                // Recording the name before the await means an after-render pass that runs while
                // the query is pending sees no change and starts no second load.
                _loadedSagaName = FilterBySagaName;
                // A selection from the previous name's list is dropped before the new rows arrive.
                _selectedSaga = null;
                var matchingSagas = await sagaRepository.GetBySagaName(TenantCode,FilterBySagaName);
                // ToDictionary throws if two returned sagas share an InstanceID.
                RawSagas = matchingSagas.Select(s => s.Saga).ToDictionary(x => x.InstanceID, y => y);
                // The null-conditional leaves SagasForGrid null when the adapter returns null.
                SagasForGrid = RawSagas.Values.ToSagaForGrid()?.ToList();
                StateHasChanged();
            }
        }

        public void RowSelectHandler(RowSelectEventArgs<SagaForGrid> args)
        {
            // Throws if the row's InstanceID is not in RawSagas. No StateHasChanged is needed
            // here: an EventCallback bound to this component re-renders it after the handler
            // returns.
            _selectedSaga = RawSagas[args.Data.InstanceID];
        }
    }
}
