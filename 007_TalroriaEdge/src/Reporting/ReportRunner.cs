namespace Talroria.Edge.Reporting;
