-- Example agency data: hotel HTL01 bought and sold through operator TUI in EUR.
-- Purchase invoice H-1001 and sale invoice S-2001 (2026-12-01) cover two reservation lines each;
-- T-3001 is a transfer-only sale.
INSERT INTO Operator (OperatorCode, OperatorName) VALUES ('TUI', 'TUI Deutschland');
INSERT INTO SubRegion (Code) VALUES ('ANT');
INSERT INTO Region (SubRegionId) VALUES (1);
INSERT INTO Hotel (HotelCode, Region, TransferRegion) VALUES ('HTL01', 1, 1);
INSERT INTO Currency (CurencyCode) VALUES ('EUR');
INSERT INTO Contract DEFAULT VALUES;
INSERT INTO Reservation (OperatorId) VALUES (1);
INSERT INTO Reservation (OperatorId) VALUES (1);
INSERT INTO ReservationDetail (ReservationId, HotelId, BuyInvContractId, CheckinDate, CheckOutDate, Adult) VALUES (1, 1, 1, '2026-11-01', '2026-11-08', 2);
INSERT INTO ReservationDetail (ReservationId, HotelId, BuyInvContractId, CheckinDate, CheckOutDate, Adult) VALUES (2, 1, 1, '2026-11-03', '2026-11-10', 2);
INSERT INTO InvoiceCalcControl (ResDetailId, CurrencyId, BuySale, ServiceType, Lock) VALUES (1, 1, 0, 1, 1);
INSERT INTO InvoiceCalcControl (ResDetailId, CurrencyId, BuySale, ServiceType, Lock) VALUES (2, 1, 0, 1, 1);
INSERT INTO InvoiceCalcControl (ResDetailId, CurrencyId, BuySale, ServiceType, Lock) VALUES (1, 1, 1, 1, 1);
INSERT INTO InvoiceCalcControl (ResDetailId, CurrencyId, BuySale, ServiceType, Lock) VALUES (2, 1, 1, 1, 1);
INSERT INTO InvoiceMatch (InvoiceControlId, Type, InvoiceNo, InvoiceDate, CurrencyId, Rate, LocalAmount, CurrAmount) VALUES (1, 0, 'H-1001', '2026-12-01', 1, 35, 3500, 100);
INSERT INTO InvoiceMatch (InvoiceControlId, Type, InvoiceNo, InvoiceDate, CurrencyId, Rate, LocalAmount, CurrAmount) VALUES (2, 0, 'H-1001', '2026-12-01', 1, 35, 7000, 200);
INSERT INTO InvoiceMatch (InvoiceControlId, Type, InvoiceNo, InvoiceDate, CurrencyId, Rate, LocalAmount, CurrAmount) VALUES (3, 0, 'S-2001', '2026-12-01', 1, 35, 5250, 150);
INSERT INTO InvoiceMatch (InvoiceControlId, Type, InvoiceNo, InvoiceDate, CurrencyId, Rate, LocalAmount, CurrAmount) VALUES (4, 0, 'S-2001', '2026-12-01', 1, 35, 8750, 250);
INSERT INTO OnlyTransfer (OperatorId, BeginDate, EndDate) VALUES (1, '2026-11-01', '2026-11-08');
INSERT INTO InvoiceMatch (OnlyTransferId, Type, InvoiceNo, InvoiceDate, CurrencyId, Rate, LocalAmount, CurrAmount) VALUES (1, 2, 'T-3001', '2026-12-01', 1, 35, 1750, 50);
