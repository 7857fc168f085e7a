/*
 * Keeps the undo/redo history of a worksheet as a list of steps, each a set of per-region Add,
 * Edit or Remove changes holding the region's state after and before. Events of regions attached
 * through RegisterRegion are recorded only while a transaction is open; they merge into the
 * innermost transaction, pass to its parent when it is disposed, and become a step only when the
 * outermost one closes. The same transactions gather the earliest changed position and any sorting
 * or evaluation request, so the sheet is sorted and recalculated from that position when the last
 * transaction ends. Undo and Redo replay a step inside an ignoring transaction, so changes raised
 * by the replay are discarded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using TalviMex.Manager;

namespace TalviMex.Control
{
	public class HistoryManager
	{
		/// <summary>
		/// Типы шагов
		/// </summary>
		[Flags]
		public enum StepType : byte
		{
			/// <summary>
			/// Нет данных
			/// </summary>
			Empty = 0x00,

			/// <summary>
			/// Есть копии предыдущих версий (т.е. можно отменить операцию)
			/// </summary>
			Backward = 0x01,

			/// <summary>
			/// Есть копии последующих версий (т.е. можно повторить операцию)
			/// </summary>
			Forward = 0x02,
		}

		///<summary>
		/// Типы изменений в области
		///</summary>
		public enum RegionChangeType : byte
		{
			///<summary>
			/// Изменение характеристик области
			///</summary>
			Edit = 0x00,

			///<summary>
			/// Добавление новой области в документ
			///</summary>
			Add = 0x01,

			///<summary>
			/// Удаление области из документа
			///</summary>
			Remove = 0x02
		}

		/// <summary>
		/// Содержит данные об изменении в регионе
		/// 
		/// Если изменения не вносились - возвращает null значение.
		/// </summary>
		public class RegionChange
		{
			/// <summary>
			/// Add and Remove tell RegionsAdd and RegionsRemove which regions to recreate or
			/// delete; only Edit changes have states applied by RegionsChange.
			/// </summary>
			public RegionChangeType Type { get; private set; }

			/// <summary>
			/// Регион
			/// </summary>
			public RegionBase Region { get; private set; }

			/// <summary>
			/// Изменение вперед (после операции)
			/// </summary>
			public HistoryStepBase Forward { get; set; }

			/// <summary>
			/// Изменение назад (до операции)
			/// </summary>
			public HistoryStepBase Backward { get; set; }

			///<summary>
			/// Создает следующий шаг
			///</summary>
			public RegionChange(RegionBase Region, HistoryStepBase Change, RegionChangeType Type)
			{
				this.Region = Region;
				// Change becomes the state after the operation; Backward stays null until
				// FindBackwardChanges looks up the region's previous state when the step is built.
				this.Forward = Change;
				this.Type = Type;
			}
		}

		/// <summary>
		/// One history step: the region changes committed together when an outermost transaction
		/// closes.
		/// </summary>
		private class WorksheetChange
		{
			public List<RegionChange> Changes { get; set; }

			public WorksheetChange(List<RegionChange> changes)
			{
				Changes = changes;
			}

			/// <summary>
			/// True when every change in item has a match here for the same region with an equal,
			/// non-null Forward state, in any order, so item may be a subset. Example: this holds
			/// A→s1 and B→s2; item holding B→s2 gives true, item holding B→s3 gives false.
			/// CreateStepOneThreadOnly uses it to drop a batch that only repeats states the current
			/// step already reached.
			/// </summary>
			public bool Contains(WorksheetChange item)
			{
				if (item == null)
					return false;

				if (item.Changes.Count > Changes.Count)
					return false;

				for (int i = 0; i < item.Changes.Count; i++)
				{
					bool exists = false;
					foreach (RegionChange change in Changes)
						if (change.Region == item.Changes[i].Region && change.Forward != null && item.Changes[i].Forward != null && change.Forward.Equals(item.Changes[i].Forward))
						{
							exists = true;
							break;
						}

					if (!exists)
						return false;
				}

				return true;
			}

            /// <summary>
            /// Stricter than Contains: same count and, position by position, the same region and
            /// equal Forward states.
            /// </summary>
            public override bool Equals(object obj)
            {
                WorksheetChange otherChange = obj as WorksheetChange;
                if (otherChange == null)
                    return false;

                if (otherChange.Changes.Count != Changes.Count)
                    return false;

                for (int i = 0; i < otherChange.Changes.Count; i++)
                {
                    if (otherChange.Changes[i].Region != Changes[i].Region ||
                        !otherChange.Changes[i].Forward.Equals(Changes[i].Forward))
                        return false;
                }

                return true;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
		}
		/// <summary>
		/// Represents single transaction
		/// </summary>
		public class Transaction : ChangeRequestContext, IDisposable
		{
			private HistoryManager history;

			///<summary>
			/// Конструктор транзакции
			///</summary>
			///<param name="history">История документа</param>
			///<param name="ignore">Транзакция игнорирует события, вызванные позже этой транзакции</param>
			public Transaction(HistoryManager history, bool ignore)
			{
				// The Changes list exists from the start, so region changes can be merged into
				// this transaction while it is the innermost one.
				hashEval = null;
				this.history = history;
				Ignore = ignore;
				StartCache();
			}

			private void StartCache()
			{
				if (Changes == null)
					Changes = new List<RegionChange>();
			}

			/// <summary>
			/// Hands the collected changes to CreateStep, which merges them into a remaining parent
			/// transaction or else makes a history step; Changes becomes null, so NormalizeChanges
			/// takes nothing more into this transaction.
			/// </summary>
			private void FlushCache()
			{
				if (Changes != null && Changes.Count > 0)
					history.CreateStep(Changes);
				Changes = null;
			}

			/// <summary>
			/// The string depends on which evaluable regions exist and on their order; Dispose
			/// compares it with a fresh one to learn whether a move changed them.
			/// </summary>
			private void GetRegionsHash(out string hashEval)
			{
				StringBuilder sbEval = new StringBuilder();
				RegionsEnumerator enumerator = history.sheet.GetRegionsEnumeratorInternal();
				enumerator.FilterNonEvaluable = true;
				while (enumerator.MoveNext())
					sbEval.Append(enumerator.Current.GetHashCode());
				hashEval = sbEval.ToString();
			}

			///<summary>
			/// Игнорировать любые последующие действия
			///</summary>
			public bool Ignore { get; private set; }

			///<summary>
			/// Область вычислений уже была выбрана
			///</summary>
			public bool EvaluationApproved { get; set; }

			/// <summary>
			/// Копия измененных областей
			/// </summary>
			public List<RegionChange> Changes { get; private set; }

			///<summary>
			/// Делает обновление
			///</summary>
			///<param name="region">Регион, требующий обновления</param>
			///<param name="location">Расположение региона на момент обновления</param>
			///<param name="evaluationRequired">Требуется ли вычисление этого региона</param>
			///<param name="sortingRequired">Нужна ли сортировка</param>
			public void Update(RegionBase region, Point location, bool evaluationRequired, bool sortingRequired)
			{
                // An ignoring transaction still accepts updates that need evaluation or sorting
                // and drops only plain ones.
                if (Ignore && !(evaluationRequired || sortingRequired))
                    return;

				// Evaluation is requested only when the sheet has AutoEvaluation on; MakeUpdate
				// keeps the earliest location seen as SourceLocation.
				MakeUpdate(region, location, history.sheet.Params.AutoEvaluation, evaluationRequired, sortingRequired);
				// An update that itself needs evaluation approves it once an evaluation has been
				// requested, by this call or an earlier one.
				if(evaluationRequired && EvaluationRequested)
					EvaluationApproved = true;
			}

			/// <summary>
			/// Captured only once per transaction, before the first region move, so Dispose
			/// compares the state before all moves with the state after them.
			/// </summary>
			public void PrepareRegionsHash()
 			{
				if(string.IsNullOrEmpty(hashEval))
					GetRegionsHash(out hashEval);
			}

			/// <summary>
			/// Null or empty means no region moved in this transaction, and Dispose then skips the
			/// comparison.
			/// </summary>
			private string hashEval;

			private void PerformEvaluation()
			{
				int index = 0;

				// If the source region has moved since, its own index no longer marks where the
				// change happened, so the walk stops at the first evaluable region at or after
				// SourceLocation in top-to-bottom, left-to-right order. Example: SourceLocation
				// (40,100) and regions at (10,50) and (60,100) stop at the second. If none
				// qualifies, index keeps the last visited region.
				if (SourceRegion != null && SourceRegion.Location != SourceLocation)
				{
					RegionsEnumerator enumerator = history.sheet.GetRegionsEnumeratorInternal();
					enumerator.FilterNonEvaluable = true;
					
					while (enumerator.MoveNext())
					{
						index = enumerator.CurrentIndex;
						if (CompareLocations(SourceLocation, enumerator.Current.Location))
							break;
					}
				}
				else if(SourceRegion != null)
					index = history.sheet.GetRegionIndex(SourceRegion);

				// A region not found in the sheet falls back to evaluating from the first region.
				if (index == -1)
					index = 0;
				// The web build waits for the evaluation to finish; the desktop build only starts
				// it.
				if (GlobalProfile.IsWebApplication)
					//задается тайм-аут операции вычисления = 3 секунды
					//с интервалом опроса готовности = 10 мс.
					history.sheet.StartEvaluationAndWait(index, int.MaxValue, true, 3000, 10, false);
				else
					history.sheet.StartEvaluation(index, int.MaxValue, true, false);
				// Clears the source and flags so a later transaction starts afresh.
				ResetUpdates();				
			}

			///<summary>
			/// Освобождает все объекты
			///</summary>
			public void Dispose()
			{
				// Sorting runs first so the fingerprint compared below reflects the regions' final
				// order.
				if (SortingRequested)
					history.sheet.SortRegions();

				bool changesOccuren = false;

				if (!string.IsNullOrEmpty(hashEval))
				{
					string newHashEval;
					GetRegionsHash(out newHashEval);
					changesOccuren = hashEval != newHashEval;
				}

				// The update is sent before Pop, so with properly nested transactions it lands in
				// this one and can feed the evaluation decided below.
				if (changesOccuren && !Ignore && SourceRegion != null)
					history.ScheduleUpdate(SourceRegion, SourceLocation, true, false);

				if (changesOccuren)
					EvaluationApproved = true;

				// Pop must precede FlushCache: it passes this transaction's source and approval to
				// the parent, and once this transaction is off the stack CreateStep routes the
				// changes to the parent or, at the outermost level, into a new step.
				history.transactionManager.Pop(this);
				FlushCache();

				// Only the outermost transaction evaluates, and only when evaluation was both
				// requested and approved; nested ones hand both to their parent through Pop.
				if (history.transactionManager.IsEmpty && EvaluationRequested && EvaluationApproved)
					PerformEvaluation();
				ResetUpdates();
				hashEval = null;
			}
		}

		/// <summary>
		/// Stack of open transactions; the last element is the innermost, which receives updates
		/// and changes.
		/// </summary>
		private class TransactionsManager
		{
			public bool IsEmpty
			{
				get
				{
					return transactions.Count == 0;
				}
			}

			public TransactionsManager(HistoryManager history)
			{
				this.history = history;
				transactions = new List<Transaction>();
			}

			public Transaction Push(bool ignore)
			{
				Transaction trans = new Transaction(history, ignore);
				transactions.Add(trans);
				return trans;
			}
			/// <summary>
			/// After removal, the new innermost transaction takes the child's source through
			/// CopyStatus, which accepts it only when the parent has no request yet or the child's
			/// location is not later; approval is OR-ed into the parent.
			/// </summary>
			public Transaction Pop(Transaction transaction)
			{
				transactions.Remove(transaction);
				if (!IsEmpty)
				{
					Transaction prevTrans = transactions[transactions.Count - 1];
					prevTrans.CopyStatus(transaction);
					if (!prevTrans.EvaluationApproved)
						prevTrans.EvaluationApproved = transaction.EvaluationApproved;
				}
				return transaction;
			}
			/// <summary>
			/// Throws on an empty stack; callers check IsEmpty first.
			/// </summary>
			public Transaction Peek()
			{
				return transactions[transactions.Count - 1];
			}

			/// <summary>
			/// Collapses repeats: a source change for the same region and type overwrites the
			/// Forward of the latest such entry in target, anything else is appended. Example:
			/// target [Edit A s1] and source [Edit A s2, Add B] give [Edit A s2, Add B].
			/// </summary>
			private static void NormalizeChanges(List<RegionChange> source, List<RegionChange> target)
			{
				if (target == null)
					return;
				bool found;
				for (int i = 0; i < source.Count; i++)
				{
					found = false;
					for (int j = target.Count - 1; j >= 0; j--)
						if (target[j].Region == source[i].Region &&
							target[j].Type == source[i].Type)
						{
							target[j].Forward = source[i].Forward;
							found = true;
							break;
						}

					if(!found)
						target.Add(source[i]);
				}
			}
			public void Handle(List<RegionChange> changes)
			{
				Transaction trans = transactions[transactions.Count - 1];
				NormalizeChanges(changes, trans.Changes);
			}
			/// <summary>
			/// Only the innermost flag counts; changes gathered by a non-ignoring child are still
			/// dropped when flushed into an ignoring parent, because TryRegisterChanges then sees
			/// the parent on top.
			/// </summary>
			public bool IsIgnore()
			{
				if (IsEmpty)
					return false;
				return transactions[transactions.Count - 1].Ignore;
			}

			private List<Transaction> transactions;
			private HistoryManager history;
		}

		/// <summary>
		/// Indices into steps, -1 meaning before the first step: clearStep is the lowest point Undo
		/// reaches, zeroStep the step last saved (-2 once it is gone), currentStep the state now
		/// shown and lastStep the end of the redo range.
		/// </summary>
		private int clearStep;
		private int zeroStep;
		private int currentStep;
		private int lastStep;
		private List<WorksheetChange> steps;

		private HistoryManager.TransactionsManager transactionManager;
		private Worksheet sheet;

		/// <summary>
		/// Вызывается при переключении шага
		/// </summary>
		public event HistoryChangedDelegate OnWorksheetHistoryChanged;

		/// <summary>
		/// Raises OnWorksheetHistoryChanged only on a real change; writing the field directly, as
		/// the constructor does, raises nothing.
		/// </summary>
		private int CurrentStep
		{
			get { return currentStep; }
			set
			{
				if (value != currentStep)
				{
					currentStep = value;
					if (OnWorksheetHistoryChanged != null)
						OnWorksheetHistoryChanged(this);
				}
			}
		}

		///<summary>
		/// Отражает доступность отмен/повторов
		///</summary>
		public StepType Status
		{
			get
			{
				StepType state = StepType.Empty;
				// Example: after two steps with nothing marked initial, clearStep -1 and
				// CurrentStep 1 give Backward; one Undo leaves CurrentStep 0 below lastStep 1,
				// giving Backward and Forward.
				if (CurrentStep > clearStep)
					state |= StepType.Backward;

				if (lastStep >= 0 && CurrentStep < lastStep)
					state |= StepType.Forward;

				return state;
			}
		}

		/// <summary>
		/// Указывает, что документ сохранен
		/// </summary>
		public bool IsSaved { get { return zeroStep == CurrentStep || clearStep == CurrentStep; } }


		///<summary>
		/// Создает экземпляр класса
		///</summary>
		public HistoryManager(Worksheet sheet)
		{
			this.sheet = sheet;
			// All indices start at -1, so a new sheet counts as saved and has nothing to undo or
			// redo.
			clearStep = -1;
			zeroStep = clearStep;
			currentStep = clearStep;
			lastStep = clearStep;
			steps = new List<WorksheetChange>();

			transactionManager = new TransactionsManager(this);
		}
		/// <summary>
		/// Serializes step creation in CreateStep; other members take no lock.
		/// </summary>
		private object createStepLock = new object();

		private void EvaluationRequestFunc(RegionBase sender, bool immediate)
		{
			// The region's immediate flag becomes the evaluationRequired flag of the update.
			ScheduleUpdate(sender, sender.Location, immediate, false);
		}

		///<summary>
		/// Регистрирует изменения в регионах
		///</summary>
		///<param name="region">Регион для регистрации</param>
		///<param name="makeCurrent">Следует ли изменения добавленной области сразу сделать текущими изменениями в истории</param>
		public void RegisterRegion(RegionBase region, bool makeCurrent)
		{
			region.Changed += OnHistoryChanged;
			region.FocusChanged += OnFocusChanged;
			region.BeforeLocationChanged += OnBeforeRegionLocationChanged;
			
			if (region is RegionEvaluable)
				((RegionEvaluable) region).EvaluationRequest += EvaluationRequestFunc;

			// An empty region is recorded with no state: an Edit in its own step, or else HandleEmptyChanges, fills it in.
			PrepareStep(region, RegionChangeType.Add, region.IsEmpty());
			// A region added as current does not itself require evaluation; every added region
			// asks for sorting.
			ScheduleUpdate(region, region.Location, !makeCurrent, true);
		}

		///<summary>
		/// Отменяет регистрацию изменений в регионах
		///</summary>
		///<param name="region">Регион для отмены регистрации</param>
		public void UnregisterRegion(RegionBase region)
		{
			region.Changed -= OnHistoryChanged;
            region.FocusChanged -= OnFocusChanged;
            region.BeforeLocationChanged -= OnBeforeRegionLocationChanged;

			if (region is RegionEvaluable)
				((RegionEvaluable) region).EvaluationRequest -= EvaluationRequestFunc;

			// The Remove keeps only the region object, with no state, so Undo can pass the same
			// object back to CreateRegions.
			PrepareStep(region, RegionChangeType.Remove, true);
			// Removal requires both evaluation and sorting from the region's position.
			ScheduleUpdate(region, region.Location, true, true);
		}

		///<summary>
		/// Отмечает данные как сохраненные
		///</summary>
		public void MarkAsSaved()
		{
			zeroStep = CurrentStep;
		}

		///<summary>
		/// Отмечает данные как первоначальные
		///</summary>
		public void MarkAsInitial()
		{
			clearStep = CurrentStep;
		}

		///<summary>
		/// Делает откат к предыдущему действию
		///</summary>
		public void Undo()
		{
			if(sheet.Status == WorksheetEditStatus.Calculation)
				return;
			
			if ((Status & StepType.Backward) != StepType.Backward)
				return;

			// The undone step is the one just left, so it is read at the new index plus one; an
			// empty step only moves the index.
			--CurrentStep;
			WorksheetChange reversedChange = steps[CurrentStep + 1];
		
			if (reversedChange.Changes.Count == 0)
				return;
			// The ignoring transaction discards region changes raised by the replay. Regions the
			// step added are removed and regions it removed are recreated before Backward states
			// are applied to edited regions.
			using (CreateTransaction(true))
			{
				sheet.SelectRegions(SelectionType.None);
				RegionsRemove(true, reversedChange);
				RegionsAdd(true, reversedChange);
				RegionsChange(true, reversedChange);
			}
		}

		/// <summary>
		/// Делает повтор к предыдущему действию
		/// </summary>
		public void Redo()
		{
		    if (sheet.Status == WorksheetEditStatus.Calculation)
		        return;

		    if ((Status & StepType.Forward) != StepType.Forward)
		        return;

		    // Mirror of Undo: the step at the new index is replayed with Forward states, removing
		    // what it removed and recreating what it added.
		    ++CurrentStep;
		    WorksheetChange normalChange = steps[CurrentStep];
		
		    if (normalChange.Changes.Count == 0)
		        return;
		    using (CreateTransaction(true))
		    {
		        sheet.SelectRegions(SelectionType.None);
		        RegionsRemove(false, normalChange);
		        RegionsAdd(false, normalChange);
		        RegionsChange(false, normalChange);
		    }
		}

		///<summary>
		/// Создает транзакцию
		///</summary>
		///<param name="ignore">Транзакция игнорирует действия, предпринятые позже</param>
		///<returns>Экземпляр транзакции</returns>
		///<remarks>
		/// - Конкретно вызывать не требуется
		/// - Позволяет создавать компактные шаги в истории
		///</remarks>
		public Transaction CreateTransaction(bool ignore = false)
		{
			return transactionManager.Push(ignore);
		}

		private void ScheduleUpdate(RegionBase region, Point location, bool evaluationRequired, bool sortingRequired)
		{
			// With no open transaction the update is dropped.
			if (transactionManager.IsEmpty)
				return;
			transactionManager.Peek().Update(region, location, evaluationRequired, sortingRequired);
		}
		/// <summary>
		/// True when the changes are dealt with: dropped under an ignoring innermost transaction or
		/// merged into the innermost one; false only with no transaction open, which tells
		/// CreateStepOneThreadOnly to build a step.
		/// </summary>
		private bool TryRegisterChanges(List<RegionChange> changes)
		{
			if (transactionManager.IsIgnore())
				return true;
			if (!transactionManager.IsEmpty)
			{
				transactionManager.Handle(changes);
				return true;
			}
			return false;
		}
		private void CreateStep(List<RegionChange> changes)
		{
			lock (createStepLock)
				CreateStepOneThreadOnly(changes);
		}
		private void CreateStepOneThreadOnly(List<RegionChange> changes)
		{
			// Reached from FlushCache after Pop, so a remaining parent absorbs the changes and no
			// step is made.
			if (TryRegisterChanges(changes))
				return;

			// An Add recorded for an empty region has no state; it takes the Forward of an Edit of
			// the same region in this batch, so later steps find a state for that region when they
			// look up their Backward.
			foreach (RegionChange add in changes)
				foreach (RegionChange edit in changes)
					if (add.Type == RegionChangeType.Add && add.Forward == null && edit.Type == RegionChangeType.Edit && edit.Region == add.Region)
						add.Forward = edit.Forward;

			// A new change after some undos drops the redo branch, and with it a saved step
			// in that branch, which no step can match again.
			if (lastStep != CurrentStep)
			{
				steps.RemoveRange(CurrentStep + 1, steps.Count - CurrentStep - 1);
				lastStep = CurrentStep;
				if (zeroStep > CurrentStep)
					zeroStep = -2;
			}

			WorksheetChange newChange = new WorksheetChange(changes);

			if (CurrentStep >= 0)
			{
				// A batch that only repeats states of the current step is dropped.
				if (steps[CurrentStep].Contains(newChange))
					return;

				// Changes that fill a state-less entry of the current step move into it and leave
				// the batch.
				HandleEmptyChanges(newChange, steps[CurrentStep]);
			}

			FindBackwardChanges(newChange);

			if (newChange.Changes.Count == 0)
				return;

			// The redo tail was cut above, so the new step is appended right after the current
			// one.
			++CurrentStep;
			lastStep = CurrentStep;
			steps.Add(newChange);
		}

		/// <summary>
		/// For each change, searches steps from the current one back to the first for the latest
		/// entry of the same region and copies its Forward as Backward; a change whose Backward
		/// equals its Forward is removed. Example: step 0 holds Edit A→s1; a new Edit A→s2 gets
		/// Backward s1, while a new Edit A→s1 is dropped. A region with no earlier entry keeps a
		/// null Backward.
		/// </summary>
		private void FindBackwardChanges(WorksheetChange step)
		{
			for (int i = step.Changes.Count - 1; i >= 0; i--)
				for (int j = CurrentStep; j >= 0; j--)
				{
					bool found = false;
					foreach (RegionChange change in steps[j].Changes)
						if (change.Region == step.Changes[i].Region)
						{
							step.Changes[i].Backward = change.Forward;
							if (step.Changes[i].Backward != null && step.Changes[i].Forward != null && step.Changes[i].Backward.Equals(step.Changes[i].Forward))
								step.Changes.RemoveAt(i);

							found = true;
							break;
						}
					if (found)
						break;
				}
		}
		/// <summary>
		/// A state-less entry of the previous step, an Add or Remove recorded without data, takes
		/// the Forward of a change for the same region in the new batch, and that change leaves the
		/// batch; each source change fills at most one entry.
		/// </summary>
		private static void HandleEmptyChanges(WorksheetChange source, WorksheetChange target)
		{
			for (int i = source.Changes.Count - 1; i >= 0; i--)
				for (int j = target.Changes.Count - 1; j >= 0; j--)
					if (target.Changes[j].Forward == null && target.Changes[j].Region == source.Changes[i].Region)
					{
						target.Changes[j].Forward = source.Changes[i].Forward;
						source.Changes.RemoveAt(i);
						break;
					}
		}
		private void OnBeforeRegionLocationChanged(RegionBase sender)
        {
			if (transactionManager.IsEmpty)
				return;
			
			// The fingerprint is taken before the move so Dispose can tell whether moves changed
			// the evaluable regions.
			transactionManager.Peek().PrepareRegionsHash();
		}
		///<summary>
		/// Обработчик изменения региона в листе
		///
		/// Создает копию для последующей истории изменений
		///</summary>
		private void OnHistoryChanged(RegionBase sender)
		{
		    // For a location change the update is placed at the previous location and sorting is
		    // requested, so the earliest affected position covers where the region was.
		    ScheduleUpdate(sender, sender.referer == "location" ? sender.previousLocation : sender.Location,
                false, sender.referer == "location");

			// Under an ignoring transaction, or for an empty region, only the update is kept and
			// no Edit is recorded.
			if (transactionManager.IsIgnore())
				return;
			
			if (sender.IsEmpty())
				return;
			PrepareStep(sender, RegionChangeType.Edit, false);
		}
		private void OnFocusChanged(RegionBase sender)
		{
			// A region that loses focus while the sheet is editable requests evaluation if it is
			// evaluable, not InDate and passes CheckEvaluability.
			if(sheet.Status == WorksheetEditStatus.Editable && !sender.Focused && sender is RegionEvaluable && !((RegionEvaluable) sender).InDate)
				if (((RegionEvaluable) sender).CheckEvaluability())
					ScheduleUpdate(sender, sender.Location, true, false);
		}
		/// <summary>
		/// Wraps one region change in a list for TryRegisterChanges; noData records it without
		/// state, otherwise a null GetHistoryStep means nothing is recorded.
		/// </summary>
		private void PrepareStep(RegionBase sender, RegionChangeType type, bool noData)
		{
			if (transactionManager.IsEmpty)
				return;

			HistoryStepBase change = null;
			if (!noData)
			{
				change = sender.GetHistoryStep();
				if (change == null)
					return;
			}

			List<RegionChange> changes = new List<RegionChange>();
			changes.Add(new RegionChange(sender, change, type));
			TryRegisterChanges(changes);
		}
		/// <summary>
		/// Applies Backward on undo or Forward on redo to each edited region; a null state, such as
		/// for a region with no earlier entry, is skipped.
		/// </summary>
		private void RegionsChange(bool undo, WorksheetChange step)
		{
			foreach(RegionChange change in step.Changes)
				if(change.Type == RegionChangeType.Edit)
				{
					HistoryStepBase apply = undo ? change.Backward : change.Forward;
					if (apply != null)
						apply.Apply(change.Region);
				}
		}
		/// <summary>
		/// Undo recreates the regions the step removed and redo those it added, in one
		/// CreateRegions call that keeps their original locations.
		/// </summary>
		private void RegionsAdd(bool undo, WorksheetChange step)
		{
			List<RegionBase> addRegions = new List<RegionBase>();
			foreach(RegionChange change in step.Changes)
				if(change.Type == (undo ? RegionChangeType.Remove : RegionChangeType.Add))
					addRegions.Add(change.Region);
			if(addRegions.Count > 0)
				sheet.CreateRegions(addRegions, false, LocationCorrectionMode.PreserveOriginal);
		}
		/// <summary>
		/// Undo deletes the regions the step added and redo those it removed, in one RemoveRegions
		/// call.
		/// </summary>
		private void RegionsRemove(bool undo, WorksheetChange step)
		{
			List<RegionBase> removeRegions = new List<RegionBase>();
			foreach(RegionChange change in step.Changes)
				if(change.Type == (undo ? RegionChangeType.Add : RegionChangeType.Remove))
					removeRegions.Add(change.Region);
			if(removeRegions.Count > 0)
				sheet.RemoveRegions(removeRegions);
		}
	}
}
