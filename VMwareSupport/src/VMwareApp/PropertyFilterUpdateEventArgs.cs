using System;

namespace VMwareSupport.VMwareApp
{
    /// <summary>
    ///  event for handling notification to subscribers
    /// </summary>
    public class PropertyFilterUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed, with no null check, so FilterUpdate can be null.
        /// </summary>
        private Vim25Api.PropertyFilterUpdate _filterUpdate;

        /// <summary>
        /// Update on property
        /// </summary>
        public Vim25Api.PropertyFilterUpdate FilterUpdate
        {
            get { return _filterUpdate; }
        }

        /// <summary>
        /// Property filter update event
        /// </summary>
        /// <param name="filterUpdate"></param>
        public PropertyFilterUpdateEventArgs(Vim25Api.PropertyFilterUpdate filterUpdate)
        {
            _filterUpdate = filterUpdate;
        }
    }

    /// <summary>
    /// event for handling updateset results to subscribers
    /// </summary>
    public class UpdateSetEventArgs : EventArgs
    {
        /// <summary>
        /// Set only in the constructor; the property has no setter, so subscribers cannot replace
        /// it.
        /// </summary>
        private Vim25Api.UpdateSet _updateSet;

        /// <summary>
        /// updateset
        /// </summary>
        public Vim25Api.UpdateSet UpdateSet
        {
            get { return _updateSet; }
        }

        /// <summary>
        /// send update set to subscribers
        /// </summary>
        /// <param name="updateSet"></param>
        public UpdateSetEventArgs(Vim25Api.UpdateSet updateSet)
        {
            _updateSet = updateSet;
        }
    }


    /// <summary>
    /// Carries an exception raised in a listener to subscribers; it is set only through the
    /// constructor.
    /// </summary>
    public class ListenerExceptionEventArgs : EventArgs
    {
        private Exception _exception;

        public Exception Exception
        {
            get { return _exception; }
        }


        public ListenerExceptionEventArgs(Exception exception)
        {
            _exception = exception;
        }
    }
}
