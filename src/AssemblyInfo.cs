using System.Runtime.CompilerServices;

// The tests reach the helper-process protocols (PrintWorkerHelper, CashDrawerHelper), which are
// internal to the program.
[assembly: InternalsVisibleTo("MelreVo.Tests")]
