using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Migrations.Internal;

namespace PelvoTor.Data;

/// <summary>
/// Schemat bazy bez ograniczenia FK OrderItems → Products: dziennik i dane demo zapisują pozycje zamówień
/// zanim produkt trafi do katalogu, a nawigacja <see cref="OrderItem.Product"/> zostaje w modelu.
/// </summary>
#pragma warning disable EF1001
public sealed class ApplicationDbSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, IRelationalAnnotationProvider annotations)
    : SqliteMigrationsSqlGenerator(dependencies, annotations)
{
    protected override void Generate(CreateTableOperation operation, IModel? model, MigrationCommandListBuilder builder, bool terminate = true)
    {
        // Removes only the OrderItems → Products foreign key before the table SQL is built. Every
        // other constraint is still emitted, and the model keeps the OrderItem.Product navigation.
        operation.ForeignKeys.RemoveAll(fk => fk.Table == "OrderItems" && fk.PrincipalTable == "Products");
        base.Generate(operation, model, builder, terminate);
    }
}
#pragma warning restore EF1001
