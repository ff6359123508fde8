namespace RAFA
{
	/// <summary>
	/// Holds an issue found to the current recipe.
	/// </summary>
	public struct RecipeIssue
    {
        /// <summary>
        /// Enumeration with the kinds of the issues.
        /// </summary>
        public enum IssueKind
        {
            /// <summary>
            /// Error is the first member, so a default RecipeIssue is an Error with null property
            /// and message.
            /// </summary>
            Error,
            Warning
        }

        /// <summary>
        /// The property invalid
        /// </summary>
        private readonly string _property;

        /// <summary>
        /// The message about the issue
        /// </summary>
        private readonly string _message;

        /// <summary>
        /// The kind of issue
        /// </summary>
        private readonly IssueKind _kind;

        /// <summary>
        /// An issue built without a property name gets an empty property.
        /// </summary>
        public RecipeIssue(string message, IssueKind kind = IssueKind.Error)
            : this(string.Empty, message, kind) { }

        public RecipeIssue(string property, string message, IssueKind kind = IssueKind.Error)
        {
            _property = property;
            _message = message;
            _kind = kind;
        }

        /// <summary>
        /// Gets the property name
        /// </summary>
        public string Property => _property;

        /// <summary>
        /// Gets the issue
        /// </summary>
        public string Message => _message;

        /// <summary>
        /// Gets the kind issue.
        /// </summary>
        public IssueKind Kind => _kind;
    }
}
