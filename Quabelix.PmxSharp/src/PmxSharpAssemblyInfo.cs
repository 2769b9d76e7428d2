using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
