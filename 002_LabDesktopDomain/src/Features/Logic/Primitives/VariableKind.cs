/*
 * Two variable kinds; Expression, value 0, is the default.
 */
using System;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum VariableKind { Expression, Memory }
