-- Example accounting data: the integration parameters of company 01 and the accounts of
-- hotel HTL01 and operator TUI.
INSERT INTO Parameter (DeletedParameter, CurrCalcType, Eledger) VALUES (1, 0, 0);
INSERT INTO SAIParameters VALUES ('BuyingSale', 100, 500, 'SJ', 0, 'SJS', 0, 'B', 'S', 0, 0,
    1, 0, 0, 0, 0, 10, 20, 20, 10, 20, 20, 0, 0, 0, 0, 0, 0, 1,
    'Konaklama Faturası', 'Konaklama İadesi', 'Konaklama Gideri', 'Konaklama Gider İadesi', 'KDV', 'KDV İadesi', 'Transfer Faturası', 'Avans Virmanı',
    '', '', '', '');
INSERT INTO VatRatioParam VALUES (10, '191.10', '191.11', '391.10', '391.11', 20, '191.20', '191.21', '391.20', '391.21',
    0, '', '', '', '', 0, '', '', '', '', 0, '', '', '', '');
INSERT INTO SIHotelCodes (SejourHotelCode, Curr, AccountingCode, TransAccCode, EBAcCode, AdvanceAcCode, AdvancePercision, CenterRegion)
    VALUES ('HTL01', 'EUR', '320.01.001', '320.02.001', '159.01.001', '159.02.001', 30, 'ANT');
INSERT INTO SIOperatorCodes VALUES ('TUI', 'EUR', '120.01.001');
INSERT INTO SIIncExpCodes (SejourOperatorCode, Curr, ExpAccCode, ExpTransAccCode, ExpExtAcCode, ExpReturnAcCode, TransReturnAccCode, CostAcCode,
    IncAccCode, IncTransAccCode, IncExtAcCode, IncReturnAcCode, IncTransReturnAccCode)
    VALUES ('TUI', 'EUR', '740.01.001', '740.02.001', '740.03.001', '740.09.001', '740.09.002', 0, '600.01.001', '600.02.001', '600.03.001', '610.01.001', '610.02.001');
INSERT INTO Accounting (Code, Remark) VALUES ('320.01.001', 'HTL01 Otel Cari');
INSERT INTO Accounting (Code, Remark) VALUES ('320.02.001', 'HTL01 Transfer Cari');
INSERT INTO Accounting (Code, Remark) VALUES ('159.01.001', 'HTL01 Erken Rezervasyon Avansı');
INSERT INTO Accounting (Code, Remark) VALUES ('159.02.001', 'HTL01 Avans');
INSERT INTO Accounting (Code, Remark) VALUES ('120.01.001', 'TUI Cari');
INSERT INTO Accounting (Code, Remark) VALUES ('740.01.001', 'Konaklama Gideri');
INSERT INTO Accounting (Code, Remark) VALUES ('740.02.001', 'Transfer Gideri');
INSERT INTO Accounting (Code, Remark) VALUES ('740.09.001', 'Konaklama Gider İadesi');
INSERT INTO Accounting (Code, Remark) VALUES ('600.01.001', 'Konaklama Geliri');
INSERT INTO Accounting (Code, Remark) VALUES ('600.02.001', 'Transfer Geliri');
INSERT INTO Accounting (Code, Remark) VALUES ('610.01.001', 'Konaklama Satış İadesi');
INSERT INTO Accounting (Code, Remark) VALUES ('191.10', 'İndirilecek KDV %10');
INSERT INTO Accounting (Code, Remark) VALUES ('191.11', 'İade KDV %10');
INSERT INTO Accounting (Code, Remark) VALUES ('191.20', 'İndirilecek KDV %20');
INSERT INTO Accounting (Code, Remark) VALUES ('391.10', 'Hesaplanan KDV %10');
INSERT INTO Accounting (Code, Remark) VALUES ('391.11', 'İade Hesaplanan KDV %10');
INSERT INTO Accounting (Code, Remark) VALUES ('391.20', 'Hesaplanan KDV %20');
INSERT INTO EInvUnitType VALUES ('C62', 1);
INSERT INTO EInvoiceSeries VALUES ('01', 0, 2026, 'RNL', 0);
