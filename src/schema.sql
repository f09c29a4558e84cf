CREATE TABLE Customers (CustomerID nchar(5) PRIMARY KEY, CompanyName nvarchar(40));
CREATE TABLE Products (ProductID int PRIMARY KEY, ProductName nvarchar(40),
	UnitPrice money, UnitsInStock int);
CREATE TABLE Orders (OrderID int IDENTITY PRIMARY KEY,
	CustomerID nchar(5) REFERENCES Customers);
CREATE TABLE [Order Details] (OrderID int REFERENCES Orders,
	ProductID int REFERENCES Products, UnitPrice money,
	Quantity int, Discount real);
GO
CREATE PROCEDURE GetCustomers_sp AS
SELECT CustomerID, CompanyName FROM Customers
GO
CREATE PROCEDURE GetProducts_sp AS
SELECT ProductID, ProductName, UnitPrice, UnitsInStock FROM Products
GO
CREATE PROCEDURE InsertOrder_sp @iOrderID bigint OUTPUT, @cCustomerID nchar(5) AS
INSERT INTO Orders (CustomerID) VALUES (@cCustomerID);
SET @iOrderID = SCOPE_IDENTITY()
GO
CREATE PROCEDURE AddNewDetail_sp @iOrderID bigint, @iProductID int, @mnUnitPrice money,
	@iQuantity int, @fDiscount real AS
INSERT INTO [Order Details] (OrderID, ProductID, UnitPrice, Quantity, Discount)
VALUES (@iOrderID, @iProductID, @mnUnitPrice, @iQuantity, @fDiscount)
GO
INSERT INTO Customers VALUES ('ALFKI', 'Alfreds Futterkiste'), ('BONAP', 'Bon app');
INSERT INTO Products VALUES (1, 'Chai', 18, 39), (2, 'Chang', 19, 17), (3, 'Tofu', 23.25, 35);
