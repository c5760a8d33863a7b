/*
 * Choices of the new-project wizard: goal, starting template, database, error reporting, target
 * devices, developer computer, kind of option and load state, each held as a plain enumeration.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

public enum NewProjectGoal { Real, Try }

public enum NewProjectStart { Blank, Admin, Store }

/// <summary>
/// The first member is the one the wizard recommends.
/// </summary>
public enum NewProjectDatabase { PostgreSql, SqlServer, MySql, Sqlite }

public enum NewProjectErrors { OwnServer, Sentry, AppInsights }

public enum NewProjectDevice { Android, Ios, Windows, Mac }

public enum NewProjectComputer { Windows, MacOs, Linux }

public enum NewProjectOptionKind { Choice, Toggle }

public enum NewProjectLoadStatus { Loading, Ready, Failed }
