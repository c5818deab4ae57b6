/*
 * Ends the whole process at once with exit code 1.
 */
using System;

namespace MobilePrint
{
  public class EnvironmentExitServiceTerminator : IServiceTerminator
  {
    public void Terminate()
    {
      Environment.Exit(1);
    }
  }
}
