// Stand-in for NUnit 2's [ExpectedException], which NUnit 3 dropped: the test passes only when it
// throws the named exception type; UserMessage is shown when it does not.
using System;
using System.Reflection;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;
using NUnit.Framework.Internal.Commands;

namespace NUnit.Framework
{
    /// <summary>
    /// Unlike NUnit 2's attribute, this stub takes only a Type and offers only UserMessage; NUnit 2
    /// also accepted no argument or a type name, and had ExpectedMessage, MatchType and Handler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExpectedExceptionAttribute : NUnitAttribute, IWrapTestMethod
    {
        private readonly Type exceptionType;

        public ExpectedExceptionAttribute(Type exceptionType)
        {
            this.exceptionType = exceptionType;
        }

        public string UserMessage { get; set; }

        public TestCommand Wrap(TestCommand command)
        {
            return new ExpectedExceptionCommand(command, exceptionType, UserMessage);
        }

        private class ExpectedExceptionCommand : DelegatingTestCommand
        {
            private readonly Type exceptionType;
            private readonly string userMessage;

            public ExpectedExceptionCommand(TestCommand innerCommand, Type exceptionType, string userMessage)
                : base(innerCommand)
            {
                this.exceptionType = exceptionType;
                this.userMessage = userMessage;
            }

            public override TestResult Execute(TestExecutionContext context)
            {
                Exception thrown = null;
                try
                {
                    innerCommand.Execute(context);
                }
                catch (Exception e)
                {
                    thrown = e;
                    while ((thrown is NUnitException || thrown is TargetInvocationException) && thrown.InnerException != null)
                        thrown = thrown.InnerException;
                }

                if (thrown != null && thrown.GetType() == exceptionType)
                    context.CurrentResult.SetResult(ResultState.Success);
                else
                    context.CurrentResult.SetResult(ResultState.Failure, string.Format("{0}: expected {1} but {2}",
                        userMessage, exceptionType, thrown == null ? "nothing was thrown" : "got " + thrown));
                return context.CurrentResult;
            }
        }
    }
}
