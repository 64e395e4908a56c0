/*
 * Application subclass that Program creates and runs with the main window.
 */
using System.Windows;

namespace Tracer
{
  internal class App : Application
  {
  }

}
