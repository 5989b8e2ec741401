/*
 * Holds a whole program as a mutable list of statements, in order.
 */
using System.Collections.Generic;

namespace TelriDex.MetaKit.Afl.Syntax;

public sealed record ProgramNode(List<Stmt> Body);
