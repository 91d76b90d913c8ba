namespace Talroria.Edge.Update;
