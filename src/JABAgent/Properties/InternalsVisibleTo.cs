using System.Runtime.CompilerServices;

// 試験 (DorbeTo.Tests) からプロセス内の JabObject を呼ぶ
[assembly: InternalsVisibleTo("DorbeTo.Tests")]
