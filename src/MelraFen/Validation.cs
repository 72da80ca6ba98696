/*
 * Base for the validation helpers: it holds the shared SQL builder, command, reader and system
 * handle, plus an error message.
 */
namespace MelraFen
{
    using Common;
    using System.Data.SqlClient;
    using System.Text;

    internal class Validation
    {
        //---------- public members ------------
        public string ErrorMsg
        {
            get { return this.errorMessage; }
            // Setting any message, even an empty one, also sets bErrorFound.
            protected set
            {
                this.errorMessage = value;
                this.bErrorFound = true;
            }
        }

        public bool bErrorFound
        {
            get { return this.bError; }
            protected set { this.bError = value; }
        }

        protected StringBuilder sql = new StringBuilder();
        protected SqlCommand command;
        protected SqlDataReader rdr;
        protected ZENVORIASystem zenvoriaSystem;
        private string errorMessage = string.Empty;
        private bool bError;
    }
}
