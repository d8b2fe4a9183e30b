/*
 * Starts an external program with arguments, expanding placeholders in both at run time rather
 * than at construction, and returns the helper's result code.
 */
using System.Windows.Forms;
using Condition;

namespace Condition.Models
{
    class GalsatecExecuteAction : GalsatecBaseAction
    {
        public string Program { get; private set; }
        public string Args { get; private set; }

        public bool LowerPrivileges { get; private set; }

        public GalsatecExecuteAction(string program, string args, bool lowerPrivileges)
            : base(GalsatecAction.Execute)
        {
            this.Program = program;
            this.Args = args;
            this.LowerPrivileges = lowerPrivileges;
        }

        public override int Execute()
        {
            // Substitution happens on each Execute, so the stored Program and Args keep their raw
            // placeholder text, which ToString shows.
            var program = Substitute.Process(this.Program, true, true);
            var args = Substitute.Process(this.Args, false, true);

            return Helpers.StartProcess(program, args, LowerPrivileges);

        }

        public override string ToString()
        {
            return string.Format("GalsatecExecuteAction{{{0}, \"{1}\" LowerPrivileges={2}}}",
                this.Program, this.Args, this.LowerPrivileges);
        }
    }
}
