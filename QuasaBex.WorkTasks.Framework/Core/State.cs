/*
 * Wraps a single view model, relaying its change and completion events outward through its own
 * events, and hands a finished child's result back to that view model. The view model can be
 * assigned once; assigning it subscribes to its events, and Dispose unsubscribes and clears it.
 * Each change event records a callback key, which OnChildStateComplete later passes along with the
 * child's result before reloading the view model.
 */
using System;
using QuasaBex.WorkTasks.Framework.Interfaces;

namespace QuasaBex.WorkTasks.Framework.Core
{
	public class State : IState, IDisposable
	{
		private IViewModel viewModel;
		public virtual event EventHandler<StateChangeEventArgs> StateChanged;
		public virtual event EventHandler<StateCompleteEventArgs> StateCompleted;

		#region Properties

		public virtual IViewModel ViewModel
		{
			get
			{
				return viewModel;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				// A second assignment throws, so handlers are never attached to two view models at
				// once; after Dispose clears the field, a new one can be set.
				if (viewModel != null)
				{
					throw new InvalidOperationException();
				}

				viewModel = value;
				viewModel.StateChanged += OnViewModelStateChanged;
				viewModel.StateCompleted += OnViewModelCompleted;
			}
		}

		public virtual string Id
		{
			get;
			set;
		}

		internal StateContext Context
		{
			get;
			set;
		}

		internal string CallbackKey
		{
			get;
			set;
		}
		#endregion

		#region Methods

		public virtual void OnChildStateComplete(StateCompleteEventArgs result)
		{
			// With no recorded callback key the child's result is dropped, but the view model is
			// still reloaded below.
			if (ViewModel != null && CallbackKey != null)
			{
				object childResult = null;

				if (result != null)
				{
					childResult = result.Result;
				}

				ViewModel.ChildCompleted(CallbackKey, childResult);
			}

			if (ViewModel != null)
			{
				ViewModel.Reload();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (viewModel != null)
				{
					viewModel.StateChanged -= OnViewModelStateChanged;
					viewModel.StateCompleted -= OnViewModelCompleted;
					viewModel = null;
				}
			}
		}
		#endregion

		private void OnViewModelStateChanged(object sender, StateChangeEventArgs args)
		{
			CallbackKey = args.CallbackKey;

			if (StateChanged != null)
			{
				// The outgoing args are rebuilt from the transition state and additional
				// parameter.
				StateChanged(sender, new StateChangeEventArgs(args.TransitionState, args.AdditionalParameter));
			}
		}

		private void OnViewModelCompleted(object sender, StateCompleteEventArgs stateCompleteEventArgs)
		{
			if (StateCompleted != null)
			{
				StateCompleted(sender, stateCompleteEventArgs);
			}
		}
	}
}
