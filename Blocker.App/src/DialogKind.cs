/*
 * Defines five named dialog kinds as a plain enumeration, with no behavior attached.
 */
using System.Windows;

namespace Blocker.App;

public enum DialogKind { Info, Lock, Question, Success, Error }
