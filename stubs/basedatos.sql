-- Data for the SQL Server stand-in (stubs/SqlServer): MariaDB holds the main (Gestion) and security
-- (Seguridad) databases that the tests and the example reach. Loading it again gives the same state.
CREATE DATABASE IF NOT EXISTS Gestion;
CREATE DATABASE IF NOT EXISTS Seguridad;
CREATE USER IF NOT EXISTS '<DB_USER>'@'localhost' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL PRIVILEGES ON Gestion.* TO '<DB_USER>'@'localhost';
GRANT ALL PRIVILEGES ON Seguridad.* TO '<DB_USER>'@'localhost';

USE Gestion;
DROP TABLE IF EXISTS Clientes;
CREATE TABLE Clientes (Id INT AUTO_INCREMENT PRIMARY KEY, Nombre VARCHAR(50) NOT NULL, Ciudad VARCHAR(50),
    Saldo DECIMAL(10,2), Alta DATETIME);
INSERT INTO Clientes (Nombre, Ciudad, Saldo, Alta) VALUES
    ('Ana Ruiz', 'Madrid', 1500.50, '2024-01-15 10:30:00'),
    ('Luis Gil', 'Sevilla', 320.00, '2023-06-01 09:00:00'),
    ('Marta Sanz', 'Madrid', 80.25, '2025-03-20 17:45:00'),
    ('Pedro Vidal', 'Valencia', 2750.00, '2022-11-05 12:00:00');

DELIMITER //
CREATE OR REPLACE PROCEDURE BuscarClientes(pCiudad VARCHAR(50), pSaldoMinimo DECIMAL(10,2), pAltaDesde DATETIME)
BEGIN
    SELECT Id, Nombre, Ciudad, Saldo, Alta FROM Clientes
    WHERE Ciudad = pCiudad AND Saldo >= pSaldoMinimo AND Alta >= pAltaDesde ORDER BY Id;
END //
CREATE OR REPLACE PROCEDURE ResumenClientes()
BEGIN
    SELECT Id, Nombre, Ciudad, Saldo FROM Clientes ORDER BY Id;
    SELECT Ciudad, COUNT(*) AS Total FROM Clientes GROUP BY Ciudad ORDER BY Ciudad;
END //
CREATE OR REPLACE PROCEDURE InsertarCliente(pNombre VARCHAR(50), pCiudad VARCHAR(50), pSaldo DOUBLE, pAlta DATETIME)
BEGIN
    INSERT INTO Clientes (Nombre, Ciudad, Saldo, Alta) VALUES (pNombre, pCiudad, pSaldo, pAlta);
    SELECT Id, Nombre, Ciudad, Saldo, Alta FROM Clientes WHERE Id = LAST_INSERT_ID();
END //
DELIMITER ;

USE Seguridad;
DROP TABLE IF EXISTS Usuarios;
CREATE TABLE Usuarios (Id INT PRIMARY KEY, Usuario VARCHAR(30) NOT NULL, Nivel BIGINT NOT NULL, Activo BOOLEAN NOT NULL);
INSERT INTO Usuarios VALUES (1, 'admin', 9, TRUE), (2, 'consulta', 1, TRUE), (3, 'antiguo', 1, FALSE);

DELIMITER //
CREATE OR REPLACE PROCEDURE BuscarUsuarios(pActivo BOOLEAN, pNivelMinimo BIGINT)
BEGIN
    SELECT Id, Usuario, Nivel, Activo FROM Usuarios WHERE Activo = pActivo AND Nivel >= pNivelMinimo ORDER BY Id;
END //
DELIMITER ;
