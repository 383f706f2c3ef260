# gene_analysis.R: the gene-level expression analysis that TACAnalysis runs (AnalysisType.GeneExp).
# Arguments (--name=value): attribute_matrix, design_matrix, [blocking_matrix], contrast_matrix, input_blob, output_file,
# out_cache_file, method (eBayes: moderated statistics; ANOVA: ordinary least squares), dabg_thresh,
# cond_percent_thresh (a fraction), [transcript_list].
# Writes the limma results as the HDF5 layout LimmaResultReader reads, and the analysed signals as a sample blob.
suppressMessages({ library(limma); library(rhdf5) })

read_args <- function() {
	opt <- list()
	for (a in commandArgs(trailingOnly = TRUE)) {
		m <- regmatches(a, regexec("^--([^=]+)=(.*)$", a))[[1]]
		if (length(m) == 3) opt[[m[2]]] <- gsub('^"|"$', "", m[3])
	}
	opt
}

# Sample blob: int32 magic, gene count, exon count, sample count, has DABG, int64 data start, the probeset ids and
# sample names (int32 length + characters), then float32 rows (a row a probeset, a value a sample): gene signals,
# exon signals, gene DABG, exon DABG.
read_blob <- function(path) {
	con <- file(path, "rb")
	on.exit(close(con))
	h <- readBin(con, "integer", 5, size = 4, endian = "little")
	readBin(con, "integer", 2, size = 4, endian = "little")
	read_strings <- function(n) vapply(seq_len(n), function(i) rawToChar(readBin(con, "raw", readBin(con, "integer", 1, size = 4, endian = "little"))), "")
	ids <- read_strings(h[2] + h[3])
	samples <- read_strings(h[4])
	n <- h[2] + h[3]
	values <- function() matrix(readBin(con, "numeric", n * h[4], size = 4, endian = "little"), nrow = n, byrow = TRUE, dimnames = list(ids, samples))
	signals <- values()
	list(genes = h[2], signals = signals, dabg = if (h[5] == 1) values() else NULL)
}

write_blob <- function(path, geneSignals, exonSignals = NULL, geneDabg = NULL, exonDabg = NULL) {
	con <- file(path, "wb")
	on.exit(close(con))
	ids <- c(rownames(geneSignals), rownames(exonSignals))
	samples <- colnames(geneSignals)
	hasDabg <- !is.null(geneDabg)
	writeBin(as.integer(c(457982139, nrow(geneSignals), NROW(exonSignals), ncol(geneSignals), hasDabg)), con, size = 4, endian = "little")
	start <- 28 + sum(4 + nchar(ids, "bytes")) + sum(4 + nchar(samples, "bytes"))
	writeBin(as.integer(c(start %% 2^32, start %/% 2^32)), con, size = 4, endian = "little")
	for (s in c(ids, samples)) {
		writeBin(nchar(s, "bytes"), con, size = 4, endian = "little")
		writeBin(charToRaw(s), con)
	}
	for (m in list(geneSignals, exonSignals, geneDabg, exonDabg)) {
		if (!is.null(m)) writeBin(as.vector(t(m)), con, size = 4, endian = "little")
	}
}

read_matrix <- function(path) {
	lines <- strsplit(readLines(path), "\t")
	m <- do.call(rbind, lapply(lines[-1], function(f) as.numeric(f[-1])))
	dimnames(m) <- list(vapply(lines[-1], `[`, "", 1), lines[[1]])
	m
}

read_attributes <- function(path) {
	lines <- strsplit(readLines(path), "\t")
	values <- do.call(rbind, lapply(lines[-(1:2)], function(f) f[-1]))
	list(types = lines[[1]], names = lines[[2]], values = matrix(values, ncol = length(lines[[1]])))
}

fold_change <- function(logFC) ifelse(logFC >= 0, 2^logFC, -2^(-logFC))

# Statistics of the contrasts cm (columns) of a fit: moderated (eBayes) or ordinary (ANOVA).
test_contrasts <- function(fit, cm, method) {
	fit2 <- eBayes(contrasts.fit(fit, cm))
	if (method == "ANOVA") {
		t <- fit2$coefficients / fit2$stdev.unscaled / fit2$sigma
		df <- fit2$df.residual
		p <- 2 * pt(-abs(t), df)
		F <- classifyTestsF(t, cor.matrix = cov2cor(fit2$cov.coefficients), fstat.only = TRUE)
		Fp <- pf(F, attr(F, "df1"), df, lower.tail = FALSE)
	} else {
		p <- fit2$p.value
		Fp <- fit2$F.p.value
	}
	list(coef = fit2$coefficients, p = as.matrix(p), Fp = as.vector(Fp))
}

# Weights of a group over the combinations, written as the dataset suffix ("1100"), all 1 when they are equal.
group_suffix <- function(w) {
	w <- abs(w)
	if (length(unique(w[w > 0])) == 1) w[w > 0] <- 1
	paste(w, collapse = "")
}

# Percent of the variance of each gene explained by each attribute, averaged over the genes.
percent_var <- function(E, attributes) {
	total <- rowSums((E - rowMeans(E))^2)
	vapply(seq_along(attributes$types), function(a) {
		x <- attributes$values[, a]
		x <- if (attributes$types[a] == "RealCovariate") as.numeric(x) else factor(x)
		fitted <- t(lm.fit(model.matrix(~x), t(E))$fitted.values)
		100 * mean(rowSums((fitted - rowMeans(E))^2) / total, na.rm = TRUE)
	}, 0)
}

read_inputs <- function(opt) {
	list(attributes = read_attributes(opt$attribute_matrix), design = read_matrix(opt$design_matrix),
		cm = read_matrix(opt$contrast_matrix), method = if (is.null(opt$method)) "eBayes" else opt$method,
		dabgThresh = as.numeric(opt$dabg_thresh), percentThresh = as.numeric(opt$cond_percent_thresh))
}

# limma fit of the rows of E on the design, with the batch effects and covariates in the model and a random factor as
# block; tests(L) gives the statistics of contrasts L over the design's combinations (a side of a contrast is a mean).
fit_model <- function(E, inp) {
	X <- inp$design
	a <- inp$attributes
	for (i in which(a$types %in% c("NonqueryFixed", "RealCovariate"))) {
		x <- a$values[, i]
		extra <- if (a$types[i] == "RealCovariate") matrix(as.numeric(x)) else model.matrix(~factor(x))[, -1, drop = FALSE]
		if (ncol(extra) > 0) X <- cbind(X, extra)
	}
	X <- X[, qr(X)$pivot[seq_len(qr(X)$rank)], drop = FALSE]
	block <- which(a$types == "NonqueryRandom")
	fit <- if (length(block) > 0) {
		b <- a$values[, block[1]]
		lmFit(E, X, block = b, correlation = duplicateCorrelation(E, X, block = b)$consensus.correlation)
	} else lmFit(E, X)
	tests <- function(L) {
		C <- matrix(0, ncol(X), ncol(L), dimnames = list(NULL, colnames(L)))
		C[match(rownames(L), colnames(X)), ] <- L
		C[is.na(C)] <- 0
		C <- matrix(apply(C, 2, function(v) ifelse(v > 0, v / sum(v[v > 0]), ifelse(v < 0, v / sum(-v[v < 0]), 0))), nrow(C))
		test_contrasts(fit, C, inp$method)
	}
	list(tests = tests)
}

# Writes one level of results (prefix "" for a gene analysis, "gene_" or "probeset_" for a gene + exon analysis):
# <prefix>general/<idsName>, ftest_pval(_adj), factor_ftest_pval(_adj)_Attribute_<i>; <prefix><contrast>/fold_change,
# contrast_pval(_adj); <prefix>sample/group_ave_, group_sdev_, group_expressed_<suffix>, percent_var_explained(_raw).
# With N (exon signals less their gene's), the p-values test N, and splice_index and group_ave_norm_ come from N.
# Returns the signals less the batch effects.
write_level <- function(out, prefix, idsName, E, D, inp, N = NULL) {
	a <- inp$attributes
	design <- inp$design
	cm <- inp$cm
	model <- fit_model(E, inp)
	res <- model$tests(cm)
	testModel <- if (is.null(N)) model else fit_model(N, inp)
	stats <- if (is.null(N)) res else testModel$tests(cm)
	Eout <- if (any(a$types == "NonqueryFixed")) {
		batch <- a$values[, a$types == "NonqueryFixed", drop = FALSE]
		removeBatchEffect(E, batch = batch[, 1], batch2 = if (ncol(batch) > 1) batch[, 2] else NULL, design = design)
	} else E

	general <- paste0(prefix, "general/")
	sample <- paste0(prefix, "sample/")
	for (g in c(general, sample, paste0(prefix, colnames(cm)))) h5createGroup(out, g)
	h5write(rownames(E), out, paste0(general, idsName))
	h5write(stats$Fp, out, paste0(general, "ftest_pval"))
	h5write(p.adjust(stats$Fp, "BH"), out, paste0(general, "ftest_pval_adj"))
	for (k in seq_len(ncol(cm))) {
		group <- paste0(prefix, colnames(cm)[k], "/")
		h5write(fold_change(res$coef[, k]), out, paste0(group, "fold_change"))
		h5write(stats$p[, k], out, paste0(group, "contrast_pval"))
		h5write(p.adjust(stats$p[, k], "BH"), out, paste0(group, "contrast_pval_adj"))
		if (!is.null(N)) h5write(fold_change(stats$coef[, k]), out, paste0(group, "splice_index"))
	}

	written <- character()
	write_group <- function(w) {
		suffix <- group_suffix(w)
		if (suffix %in% written) return()
		written <<- c(written, suffix)
		samples <- rowSums(design[, w != 0, drop = FALSE]) > 0
		h5write(rowMeans(Eout[, samples, drop = FALSE]), out, paste0(sample, "group_ave_", suffix))
		h5write(apply(Eout[, samples, drop = FALSE], 1, sd), out, paste0(sample, "group_sdev_", suffix))
		expressed <- if (is.null(D)) rep(1L, nrow(E)) else as.integer(rowMeans(D[, samples, drop = FALSE] < inp$dabgThresh) >= inp$percentThresh)
		h5write(expressed, out, paste0(sample, "group_expressed_", suffix))
		if (!is.null(N)) h5write(rowMeans(N[, samples, drop = FALSE]), out, paste0(sample, "group_ave_norm_", suffix))
	}
	for (k in seq_len(ncol(cm))) {
		v <- cm[, k]
		write_group(ifelse(v > 0, v, 0))
		write_group(ifelse(v < 0, v, 0))
	}

	# factors of more than two levels: a group a level and the F-test among the levels
	for (i in which(a$types == "QueryFixed")) {
		x <- a$values[, i]
		levels <- unique(x)
		if (length(levels) <= 2) next
		combos <- sapply(levels, function(l) as.integer(colSums(design[x == l, , drop = FALSE]) > 0))
		for (l in seq_along(levels)) write_group(combos[, l])
		means <- apply(combos, 2, function(v) v / sum(v))
		L <- matrix(means[, -1] - means[, 1], nrow(means), dimnames = list(colnames(design), NULL))
		Fp <- testModel$tests(L)$Fp
		h5write(Fp, out, paste0(general, "factor_ftest_pval_Attribute_", i - 1))
		h5write(p.adjust(Fp, "BH"), out, paste0(general, "factor_ftest_pval_adj_Attribute_", i - 1))
	}

	h5write(percent_var(Eout, a), out, paste0(sample, "percent_var_explained"))
	h5write(percent_var(E, a), out, paste0(sample, "percent_var_explained_raw"))
	Eout
}

# the signals and DABG p-values of the blob's rows that pass keep
select_rows <- function(blob, keep) {
	list(E = blob$signals[keep, , drop = FALSE], D = if (is.null(blob$dabg)) NULL else blob$dabg[keep, , drop = FALSE])
}

new_h5 <- function(path) {
	unlink(path)
	h5createFile(path)
	path
}

main <- function() {
	opt <- read_args()
	blob <- read_blob(opt$input_blob)
	keep <- seq_len(nrow(blob$signals)) <= blob$genes
	if (!is.null(opt$transcript_list)) keep <- keep & rownames(blob$signals) %in% readLines(opt$transcript_list)[-1]
	if (!any(keep)) stop("no probesets to analyse")
	genes <- select_rows(blob, keep)
	out <- new_h5(opt$output_file)
	Eout <- write_level(out, "", "gene_names", genes$E, genes$D, read_inputs(opt))
	H5close()
	write_blob(opt$out_cache_file, Eout, geneDabg = genes$D)
}

# run when started as a script; fine_clustering.R and exon_analysis.R only take the functions above
if (sys.nframe() == 0L) main()
