namespace Poodle.Core.Terminal;
