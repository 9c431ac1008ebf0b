using System;
using System.Net.Sockets;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// Describes a binding of a regular expression to a callback.
    /// </summary>
    public class BindingDescription
    {
        /// <summary>
        /// The unique Id of this binding.
        /// </summary>
        public long Id { get; protected set; }

        /// <summary>
        /// The expression associated with this binding.
        /// </summary>
        public string Expression { get; protected set; }

        /// <summary>
        /// The callback to call when a string match occurs.
        /// </summary>
        public BindingCallback Callback { get; protected set; }

        /// <summary>
        /// The data associated with this binding.
        /// </summary>
        public Object Data { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nId">An Id for this binding.</param>
        /// <param name="strExpression">A regular expression to match against.</param>
        /// <param name="dlgCallback">The callback to call when a string match occurs.</param>
        /// <param name="refData">The data associated with this binding.</param>
        public BindingDescription( long nId, string strExpression, BindingCallback dlgCallback, Object refData = null )
        {
            // The expression is stored as text and not compiled here. ResolveBindings builds a new
            // Regex from it for every incoming message. Id is the key UnregisterBinding searches
            // for, and Data stays null unless a caller passes it.
            Id = nId;
            Expression = strExpression;
            Data = refData;
            Callback = dlgCallback;
        }
    }
}
