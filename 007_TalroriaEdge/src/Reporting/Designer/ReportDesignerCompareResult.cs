namespace Talroria.Edge.Reporting.Designer;
