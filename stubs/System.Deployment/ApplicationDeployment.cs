// Stand-in for ClickOnce (System.Deployment.Application), which Mono's System.Deployment lacks.
// This program is never launched by ClickOnce here, so CurrentDeployment throws as ClickOnce does then.
using System;

namespace System.Deployment.Application
{
    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message) : base(message)
        {
        }
    }

    public sealed class ApplicationDeployment
    {
        public static ApplicationDeployment CurrentDeployment
        {
            get
            {
                throw new InvalidDeploymentException("Application identity is not set.");
            }
        }

        /// <summary>
        /// Always null here, unlike ClickOnce's deployed version.
        /// </summary>
        public Version CurrentVersion { get; private set; }
    }
}
